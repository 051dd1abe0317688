// Stand-in for Revit's API (ForgeTypeId, unit/spec/group ids, UnitUtils, Units, FormatOptions): only the members
// the add-ins call. Internal length is the foot; 1 ft = 304.8 mm exactly.
namespace Autodesk.Revit.DB;

/// <summary>A unit, spec or group identifier, compared by its type id string.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
    public string TypeId { get; }
    public bool Equals(ForgeTypeId other) => other is not null && TypeId == other.TypeId;
    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    public override string ToString() => TypeId;
}

public static class UnitTypeId
{
    public static ForgeTypeId Feet => new("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId FeetFractionalInches => new("autodesk.unit.unit:feetFractionalInches-1.0.0");
    public static ForgeTypeId Inches => new("autodesk.unit.unit:inches-1.0.1");
    public static ForgeTypeId FractionalInches => new("autodesk.unit.unit:fractionalInches-1.0.0");
    public static ForgeTypeId Millimeters => new("autodesk.unit.unit:millimeters-1.0.1");

    /// <summary>Feet per unit: the stand-in converts millimetres only.</summary>
    internal static double FeetPer(ForgeTypeId unit) => unit == Millimeters ? 1.0 / 304.8
        : throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in does not convert unit " + unit + ".");
}

public static class SpecTypeId
{
    public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0");

    public static class String
    {
        public static ForgeTypeId Text => new("autodesk.spec:string-2.0.0");
    }
}

public static class GroupTypeId
{
    public static ForgeTypeId Data => new("autodesk.parameter.group:data-1.0.0");
}

public static class UnitUtils
{
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTypeId.FeetPer(unitTypeId);
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTypeId.FeetPer(unitTypeId);
}

/// <summary>A document's display units: lengths in millimetres unless another unit is filled in.</summary>
public class Units
{
    internal Units() { }

    /// <summary>Fill: the unit the model's lengths are shown in.</summary>
    public ForgeTypeId LengthUnit { get; set; } = UnitTypeId.Millimeters;

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        specTypeId == SpecTypeId.Length ? new FormatOptions(LengthUnit)
        : throw new Autodesk.Revit.Exceptions.ArgumentException("No format options for " + specTypeId + ".");
}

public class FormatOptions
{
    private readonly ForgeTypeId _unit;
    public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
    public ForgeTypeId GetUnitTypeId() => _unit;
}
