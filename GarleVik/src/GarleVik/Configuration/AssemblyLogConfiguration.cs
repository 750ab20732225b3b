/*
 * Builds a log configuration path from the lower-cased entry assembly name; for example, MyApp
 * gives Resources/myapp.log.config.
 */
using System.Reflection;

namespace GarleVik.Configuration;

public abstract class AssemblyLogConfiguration : ILogConfiguration
{
    public virtual object GetLogConfig()
    {
        var assemblyName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.GetName().Name!.ToLower())
            ;
        return $"Resources/{assemblyName}.log.config";
    }
}
