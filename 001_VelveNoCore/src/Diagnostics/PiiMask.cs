namespace VelveNo.Core.Diagnostics;

/// <summary>
/// PII-safe stand-ins for user identifiers in log text.
/// </summary>
public static class PiiMask
{
    /// <summary>Masks an email to <c>***@domain</c>, keeping only the issuing domain.</summary>
    public static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "(none)";
        var at = email.IndexOf('@');
        return at <= 0 || at == email.Length - 1 ? "***" : "***@" + email[(at + 1)..];
    }

    /// <summary>Masks a username to its first character plus <c>***</c>.</summary>
    public static string MaskUserName(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName)) return "(none)";
        var first = userName.Trim()[0];
        // A leading symbol is not revealed, so "_bob" gives "***" while "bob" gives "b***".
        return char.IsLetterOrDigit(first) ? $"{first}***" : "***";
    }
}
