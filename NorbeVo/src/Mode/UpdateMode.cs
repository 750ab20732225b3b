/*
 * Selects the kind of update run: self, component or full install.
 */
using GarleVik.Configuration.Installer;
using GarleVik.Log;

namespace NorbeVo.Mode;

public enum UpdateMode
{
    SelfUpdate,
    ComponentUpdate,
    FullInstall
}
