// Stand-in for Revit's API: the attributes an external command carries.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual, ReadOnly }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { }
}
