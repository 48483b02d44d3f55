namespace TALVARIO.Util;
/// <summary>
/// Thrown by CheckExtension when an input check fails. The message is the one the caller gave.
/// </summary>
public class InvalidInputException : Exception
{
    public InvalidInputException(string message) : base(message)
    {
    }
}
