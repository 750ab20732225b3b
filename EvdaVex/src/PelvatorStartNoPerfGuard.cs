using GarleVik.FileSystem;
using GarleVik.Log;

namespace EvdaVex;

/// <summary>
/// Starts only PelvatorAdmin and leaves PerfGuard alone. The wd argument is ignored in favour of
/// AdminRootPathProvider.RootPath.
/// </summary>
public class PelvatorStartNoPerfGuard : PelvatorAction
{
    public PelvatorStartNoPerfGuard(ILogger logger) : base(logger)
    {
    }
    
    public override bool Execute(string wd = null)
    {        
        var workdir = AdminRootPathProvider.RootPath;

        _logger.Info($"Execute update command:[workdir={workdir}]");
        
        UserSpaceManager userSpaceManager = new UserSpaceManager( _logger );
        if (!userSpaceManager.UpdateUrl(workdir))
        {
            _logger.Error("Cannot update UserSpace configs");
            return false;                    
        }
        
        // Enable comes before run, because a disabled task cannot be run.
        return UpdateScheduledTask("/change /tn PelvatorAdmin /Enable") &&
        UpdateScheduledTask("/run /tn PelvatorAdmin");
    }
}
