namespace TalvaNor.Utils;

public static class ProcessUtil
{
    /// <summary>
    /// The JAR a java command line runs: the path after -jar, else the first argument ending in
    /// ".jar"; throws when there is none.
    /// </summary>
    public static string GetJarLocation(string commandLine, int pid)
    {
        var arguments = System.Text.RegularExpressions.Regex.Matches(commandLine ?? "", "\"([^\"]*)\"|(\\S+)")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
            .ToList();
        var jar = arguments.IndexOf("-jar");
        if (jar >= 0 && jar + 1 < arguments.Count)
            return arguments[jar + 1];
        return arguments.Skip(1).FirstOrDefault(argument => argument.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException($"No JAR in the command line of process {pid}");
    }
}
