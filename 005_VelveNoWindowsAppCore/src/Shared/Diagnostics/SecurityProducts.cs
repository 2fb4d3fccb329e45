namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// Names the registered antivirus and endpoint products for the diagnostics bundle. It runs a WMI query against
/// SecurityCenter2 through late-bound COM calls.
/// </summary>
public static class SecurityProducts
{
    /// <summary>Bounds how long a wedged WMI service can hold up the lookup.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public static string Describe(TimeSpan? timeout = null)
    {
        try
        {
            // The query runs on a pool thread so the wait can be bounded. On timeout the task is
            // left running and its result is discarded.
            var lookup = Task.Run(Query);
            return lookup.Wait(timeout ?? DefaultTimeout) ? lookup.Result : "unknown (timed out)";
        }
        catch (Exception ex)
        {
            // Task.Wait wraps failures in AggregateException, so the inner type is reported when
            // there is one.
            return $"unknown ({((ex is AggregateException { InnerException: { } inner }) ? inner : ex).GetType().Name})";
        }
    }

    private static string Query()
    {
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
        if (locatorType == null)
        {
            return "unknown (no WMI)";
        }

        dynamic? services = Activator.CreateInstance(locatorType);
        // The dot connects to the local machine. SecurityCenter2 is a client-Windows namespace,
        // and failures here surface through the catch in Describe.
        dynamic? scope = services!.ConnectServer(".", @"root\SecurityCenter2");

        var products = new List<string>();
        foreach (dynamic? product in scope!.ExecQuery("SELECT displayName FROM AntiVirusProduct"))
        {
            if (product!.displayName is string name && name.Trim().Length > 0)
            {
                products.Add(name.Trim());
            }
        }

        // Names are de-duplicated and ordered case-insensitively, so repeated registrations of one
        // product appear once and the output stays stable across runs.
        return products.Count > 0
            ? string.Join(", ", products.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            : "none registered";
    }
}
