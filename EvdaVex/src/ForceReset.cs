/*
 * Signals a restart by creating an empty file named restart in the given work directory; a null
 * workdir makes Path.Combine throw, which is logged and turns into false.
 */
namespace EvdaVex;

using GarleVik.Log;
using GarleVik;
using System;
using System.IO;

public class ForceReset : PelvatorAction
{
    public ForceReset(ILogger logger) : base(logger)
    {
    }
    
    public override bool Execute(string workdir = null)
    {
        try
        {
            var restartFlag = Path.Combine(workdir, "restart");
            _logger.Info("RESTART FILE " + restartFlag);
            using (File.Create(restartFlag)) {}
        }
        catch (Exception ex)
        {
            _logger.Error("Cannot get restart flag: " + ex.Message);
            return false;
        }
        
        return true;
    }
}
