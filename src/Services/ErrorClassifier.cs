/*
 * Lowercases an exception's message and matches substrings. Connection wording is checked first,
 * then permission wording, and anything else counts as Generic.
 */
namespace WelnoRo.Services;

internal static class ErrorClassifier
{
    public static UpdateErrorKind Classify(Exception ex)
    {
        var msg = ex.Message.ToLowerInvariant();

        if (msg.Contains("could not connect") || msg.Contains("connection"))
            return UpdateErrorKind.Connection;

        if (msg.Contains("access to the path") || msg.Contains("access is denied")
            || msg.Contains("no write permission"))
            return UpdateErrorKind.Permission;

        return UpdateErrorKind.Generic;
    }
}
