namespace BelsaVik.PackagePelvator;

/// <summary>
/// How PackageManager starts one worker: Path + Executable with the parameters, in Workdir.
/// </summary>
public class PelvatorComponentArg
{
    public string Path { get; set; }
    public string Executable { get; set; }
    public string Workdir { get; set; }
    public List<string> Parameters { get; set; } = new List<string>();

    public string BuildProcessArgParameters()
    {
        return string.Join(" ", Parameters);
    }
}
