// Stand-in for Revit's API (Autodesk.Revit.DB.ElementId): value equality on the 64-bit id.
namespace Autodesk.Revit.DB;

/// <summary>
/// Wraps a 64-bit id whose equality, hashing and == compare only that value, with -1 marking
/// invalid.
/// </summary>
public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory builtInCategory) { Value = (long)builtInCategory; }

    public long Value { get; }

    public static ElementId InvalidElementId => new ElementId(-1);

    public bool Equals(ElementId other) => other is not null && Value == other.Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
