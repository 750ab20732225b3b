/*
 * Starts the agent: optionally deletes the AgentEnabled.json marker, calls
 * RegistryUtil.AddHostsToRegistry, then enables and runs the PelvatorAdmin and SolreRo tasks. Both
 * steps run even if the first fails, and either failure makes Execute return false.
 */
using GarleVik.Log;
using GarleVik.Utils;

using System;
using System.IO;

namespace EvdaVex;

public class PelvatorStart: PelvatorAction
{
    private readonly bool _setAgentEnabled;

    /// <summary>
    /// Begins with a backslash because it is appended by plain concatenation; with a drive value
    /// such as C: it yields C:\Public\PelvatorCache\AgentEnabled.json, inside the folder that
    /// AdminSpaceManager.RemoveCache clears.
    /// </summary>
    private  const string AgentEnabledFilePath = "\\Public\\PelvatorCache\\AgentEnabled.json";

    public PelvatorStart(ILogger logger, bool setAgentEnabled = false): base(logger)
    {
        _setAgentEnabled = setAgentEnabled;
    }

    public override bool Execute(string workdir = null)
    {
        _logger.Info("Starting Pelvator agent");
            
        var result = true;
        if (_setAgentEnabled && !DeleteAgentEnabledFile())
        {
            _logger.Error("Cannot delete AgentEnabled file");
            result = false;
        }

        if (!StartAgent())
        {
            _logger.Error("Cannot Start Agent");
            result = false;
        }
        
        return result;
    }

    private bool DeleteAgentEnabledFile( )
    {
        try
        {

            var agentEnabledFile = PathUtil.GetVolumenDriveForUsersCatalog() + AgentEnabledFilePath;
            _logger.Info("Deleting file: " + agentEnabledFile);
            // A file that is already absent counts as success.
            if (File.Exists(agentEnabledFile))
            {
                File.Delete(agentEnabledFile);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
            return false;
        }
    }

    private bool StartAgent()
    {
        RegistryUtil.AddHostsToRegistry(_logger);
        // Both tasks are enabled before either is run, and the first command that fails to start
        // skips the rest.
        return UpdateScheduledTask("/change /tn PelvatorAdmin /Enable") &&
               UpdateScheduledTask("/change /tn SolreRo /Enable") &&
               UpdateScheduledTask("/run /tn PelvatorAdmin") &&
               UpdateScheduledTask("/run /tn SolreRo");
    }
}
