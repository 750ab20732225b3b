namespace BelsaVik.PackagePelvator;

/// <summary>
/// The workers of the install folder (the supervisor's parent folder): the recorder
/// recorder\ZenveRa.exe, the Java processor (processor\pelvator-processor, run by the bundled JRE)
/// and PrivaRia\PrivaRia.exe. Low-level workdirs are relative to the install folder and end with a
/// separator; the Java ones are absolute.
/// </summary>
public static class PelvatorComponentBuilder
{
    private const string JavaDir = "zulu21.38.21-ca-jre21.0.5-win_x64";

    private static string Root => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

    /// <summary>
    /// JVM options only: PackageManager puts its JVM flags before them, replaces @JAR_PATH@ with
    /// the quoted jar list and appends the main class. The settings go as system properties.
    /// </summary>
    public static PelvatorComponentArg BuildProcessorJava(string storage, string baseUrl, string serverUrl,
        string adminUrl, string offlineMode, string deepTrace, string recordingToJSON, string lastLogon)
    {
        var classes = Path.Combine(Root, "processor", "pelvator-processor", "BOOT-INF", "classes");
        return new PelvatorComponentArg
        {
            Path = Path.Combine(Root, JavaDir, "bin") + Path.DirectorySeparatorChar,
            Executable = "javaw.exe",
            Workdir = Root,
            Parameters =
            {
                $"-cp \"{classes}\";@JAR_PATH@", $"-Dstorage=\"{storage}\"", $"-DbaseUrl=\"{baseUrl}\"",
                $"-DserverUrl=\"{serverUrl}\"", $"-DadminUrl=\"{adminUrl}\"", $"-DofflineMode={offlineMode}",
                $"-DdeepTrace={deepTrace}", $"-DrecordingToJSON={recordingToJSON}", $"-DlastLogon=\"{lastLogon}\""
            }
        };
    }

    public static PelvatorComponentArg BuildRecorder(string logLevel)
    {
        return LowLevel("recorder", "ZenveRa.exe", "--log-level", logLevel);
    }

    public static PelvatorComponentArg BuildRecorderAdmin(string logLevel)
    {
        return LowLevel("recorder", "ZenveRa.exe", "--log-level", logLevel, "--admin");
    }

    /// <summary>
    /// PrivaRia takes no arguments.
    /// </summary>
    public static PelvatorComponentArg BuildPrivaRia()
    {
        return LowLevel("PrivaRia", "PrivaRia.exe");
    }

    private static PelvatorComponentArg LowLevel(string folder, string executable, params string[] parameters)
    {
        return new PelvatorComponentArg
        {
            Path = string.Empty,
            Executable = executable,
            Workdir = folder + Path.DirectorySeparatorChar,
            Parameters = parameters.ToList()
        };
    }
}
