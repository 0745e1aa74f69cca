using GrepoBot.Engine.Interfaces;

namespace GrepoBot.Engine.Utils;

public static class EmailClient
{
    [Obsolete("Hardcoded SMTP credentials have been removed for security reasons.")]
    public static void SendUsEmail(ILogger logger, string subject, string body, params string[] attachmentFilePaths)
    {
        logger.Warn("SendUsEmail is deprecated and has been disabled for security reasons to prevent credential leakage.");
    }
}
