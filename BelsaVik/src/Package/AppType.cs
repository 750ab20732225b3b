/*
 * Enumerates the application types known to the package layer.
 */
namespace BelsaVik.Package;

public enum AppType
{
    JAVA,
    RECORDER,
    RECORDER_ADMIN,
    PRIVARIA
}
