namespace GrepoBot.Engine.Exceptions;

/// <summary>
/// A building template file that cannot be imported; the message is shown to the user.
/// </summary>
public class TemplateFormatException : Exception
{
    public TemplateFormatException(string message) : base(message) { }

    public TemplateFormatException(string message, Exception inner) : base(message, inner) { }
}
