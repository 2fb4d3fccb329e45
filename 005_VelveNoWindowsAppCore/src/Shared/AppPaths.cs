namespace VelveNo.WindowsApp.Core.Shared;

public static class AppPaths
{
    public const string DataRootEnvVar = "VELVENO_DATA_ROOT";
    public const string ConfigRootEnvVar = "VELVENO_CONFIG_ROOT";
    public const string RecordingsRootEnvVar = "VELVENO_RECORDINGS_ROOT";

    /// <summary>Per-user roots live under these, split into a stable and a development instance folder.</summary>
    public const string StableFolderName = "VelveNo";
    public const string DevFolderName = "VelveNo Dev";

    /// <summary>
    /// Resolved once per process on first use; later changes to the environment variables are not
    /// picked up, so every caller sees the same roots.
    /// </summary>
    private static readonly Lazy<AppPathSet> Current = new(() =>
        Resolve(Environment.GetEnvironmentVariable, Environment.GetFolderPath));

    /// <summary>Where application data files live.</summary>
    public static string DataRoot => Current.Value.DataRoot;

    /// <summary>Where user settings and state live.</summary>
    public static string ConfigRoot => Current.Value.ConfigRoot;

    /// <summary>The default recordings folder; by default the app's folder under the user's Videos folder.</summary>
    public static string DefaultRecordingsRoot => Current.Value.DefaultRecordingsRoot;

    /// <summary>
    /// Every part is joined under DataRoot, so a rooted part replaces it entirely, as Path.Combine
    /// does.
    /// </summary>
    public static string Combine(params string[] parts) => Path.Combine([DataRoot, .. parts]);

    /// <summary>
    /// Expands <c>%VELVENO_DATA_ROOT%</c> (and the other two roots) and then any other variables from
    /// the environment, so a configured folder resolves to an absolute path.
    /// </summary>
    public static string? Expand(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? null : Expand(configured, Current.Value);

    /// <summary>
    /// Publishes the resolved roots into the process environment so that child processes — notably
    /// the agent, which reads them back at start-up — resolve to the same roots
    /// instead of re-deriving their own. The desktop app owns the paths; the agent inherits them.
    /// </summary>
    public static void PublishToEnvironment()
    {
        // Forces resolution first, so the published values are exactly the ones this process
        // already uses.
        var paths = Current.Value;
        Environment.SetEnvironmentVariable(DataRootEnvVar, paths.DataRoot);
        Environment.SetEnvironmentVariable(ConfigRootEnvVar, paths.ConfigRoot);
        Environment.SetEnvironmentVariable(RecordingsRootEnvVar, paths.DefaultRecordingsRoot);
    }

    internal static AppPathSet Resolve(Func<string, string?> env, Func<Environment.SpecialFolder, string> knownFolder)
    {
        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT when both are set; only
        // "Development", in any case, selects the dev folder.
        var folderName = IsDevelopment(env) ? DevFolderName : StableFolderName;

        string FromEnvironment(string name, Environment.SpecialFolder folder)
        {
            var value = env(name);
            // An unset or whitespace variable falls back to the known folder plus the instance
            // name, for example LocalApplicationData\VelveNo.
            if (string.IsNullOrWhiteSpace(value))
                return Path.Combine(knownFolder(folder), folderName);

            // Variables are expanded through the injected lookup, not the real environment, so
            // tests can resolve without touching process state.
            var expanded = ExpandVariables(value.Trim(), env);
            // A relative value would shift with the working directory and split the roots between
            // processes, so it is rejected rather than guessed.
            if (!Path.IsPathFullyQualified(expanded))
                throw new InvalidOperationException(
                    $"{name} must be an absolute path; got '{value}'. The desktop app sets it when it starts the agent.");

            // The trailing separator is trimmed so roots compare equal whether or not the variable
            // ended in a backslash.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded));
        }

        return new AppPathSet(
            FromEnvironment(DataRootEnvVar, Environment.SpecialFolder.LocalApplicationData),
            FromEnvironment(ConfigRootEnvVar, Environment.SpecialFolder.ApplicationData),
            FromEnvironment(RecordingsRootEnvVar, Environment.SpecialFolder.MyVideos));
    }

    /// <summary>
    /// The three app roots are substituted from the resolved set first, so they win over any stale
    /// values in the environment; other variables then expand normally.
    /// </summary>
    internal static string Expand(string configured, AppPathSet paths) => Environment.ExpandEnvironmentVariables(
        System.Text.RegularExpressions.Regex.Replace(
            configured,
            $"%({DataRootEnvVar}|{ConfigRootEnvVar}|{RecordingsRootEnvVar})%",
            match => match.Groups[1].Value.ToUpperInvariant() switch
            {
                DataRootEnvVar => paths.DataRoot,
                ConfigRootEnvVar => paths.ConfigRoot,
                _ => paths.DefaultRecordingsRoot,
            },
            System.Text.RegularExpressions.RegexOptions.IgnoreCase));

    private static bool IsDevelopment(Func<string, string?> env) =>
        string.Equals(
            env("DOTNET_ENVIRONMENT") ?? env("ASPNETCORE_ENVIRONMENT"),
            "Development",
            StringComparison.OrdinalIgnoreCase);

    private static string ExpandVariables(string value, Func<string, string?> env) =>
        System.Text.RegularExpressions.Regex.Replace(
            value,
            @"%([^%]+)%",
            match => env(match.Groups[1].Value) ?? match.Value);
}

/// <summary>The absolute roots a process addresses every other path relative to.</summary>
public sealed record AppPathSet(string DataRoot, string ConfigRoot, string DefaultRecordingsRoot);
