using GarleVik.Log;

namespace EvdaVex {
    public class UpdaterStop : PelvatorAction
    {
        public UpdaterStop(ILogger logger) : base(logger)
        {
        }

        public override bool Execute(string workdir = null) {
            // Short-circuits: if one kill returns false, the processes after it are not attempted.
            return KillProcesses("ElneNor") &&
                KillProcesses("PelvatorBootstrapper") &&
                KillProcesses("SolreRo") &&
                KillProcesses("TalvaNor");
        }
    }
}
