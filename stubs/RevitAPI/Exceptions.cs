// Stand-in for Revit's API (Autodesk.Revit.Exceptions): the exception types the add-ins catch or the stand-in throws.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
    public ApplicationException(string message) : base(message) { }
}

public class ArgumentException : ApplicationException
{
    public ArgumentException(string message) : base(message) { }
}

public class ArgumentNullException : ArgumentException
{
    public ArgumentNullException(string parameterName) : base("The input argument \"" + parameterName + "\" of function is null.") { }
}

public class ArgumentOutOfRangeException : ArgumentException
{
    public ArgumentOutOfRangeException(string parameterName) : base("The input argument \"" + parameterName + "\" is out of range.") { }
}

public class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException(string message) : base(message) { }
}

public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message) { }
}

public class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}

public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException(string message) : base(message) { }
}
