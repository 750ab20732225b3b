namespace EvdaVex
{
    /// <summary>
    /// Option values bound from the command line. Boolean switches default to false and string
    /// options stay null when they are not given.
    /// </summary>
    public class ShellArgs
    {
        public bool PelvatorStop { get; set; } = false;
        public bool PelvatorStart { get; set; } = false;
        public bool PelvatorEnableTasks { get; set; } = false;
        public bool PelvatorAgentDisabled { get; set; } = false;
        public string AdminUrl { get; set; }
        public string ServerUrl { get; set; }
        public string BaseUrl { get; set; }
        public bool PelvatorForceStart { get; set; } = false;
        public bool PromtailStop { get; set; } = false;
        public bool PromtailStart { get; set; } = false;
        public bool Uninstall { get; set; } = false;
        public bool UpdateUserSpace{ get; set; } = false;
        public string OnlineMode { get; set; }
        public bool PelvatorStartNoPerfGuard { get; set; } = false;
        public bool BootstrapperStop{ get; set; } = false;
        public bool PelvatorUserStopNoPerfGuard { get; set; } = false;
        public bool UpdaterStopUser { get; set; } = false;
        public bool UpdaterStop { get; set; } = false;
        public bool PelvatorUserStartNoPerfGuard { get; set; } = false;
        public bool PelvatorStopNoPerfGuard { get; set; } = false;
        public bool ForceReset { get; set; } = false;
        public bool SetProxy { get; set; } = false;
        public bool RegisterTasks { get; set; } = false;
        public string ChromePluginInstall { get; set; }
        public string EdgePluginInstall { get; set; }
        public string FirefoxPluginInstall { get; set; }
        public string WorkDir { get; set; }
        public bool WriteLogin { get; set; } = false;
        public string Storage { get; set; }
        public bool UacChecker { get; set; } = false;
    }
}
