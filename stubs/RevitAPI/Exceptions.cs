// Stand-in for Revit's API: the exceptions the code catches or that the stand-in throws.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
    public ApplicationException(string message) : base(message) { }
}
public class ArgumentException : System.ArgumentException
{
    public ArgumentException(string message) : base(message) { }
}
public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message) { }
}
/// <summary>Thrown when the user cancels a pick or another interactive operation.</summary>
public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException() : base("The user aborted the pick operation.") { }
}
