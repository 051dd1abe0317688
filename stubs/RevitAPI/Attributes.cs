// Stand-in for Revit's API (Autodesk.Revit.Attributes): how a command asks for transactions and regeneration.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual, ReadOnly }

public enum RegenerationOption { Manual }

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class RegenerationAttribute : Attribute
{
    public RegenerationAttribute(RegenerationOption option) { }
}
