/*
 * Supervises three worker processes: a Java processor, a recorder and a PrivaRia component. They
 * run only while the agent is enabled and the working mode is neither PROD nor RDP, and each is
 * restarted one second after its Exited event fires. Start first kills leftovers from earlier
 * sessions, then StartPackages launches the workers and stores each Process in
 * pelvatorAppsDictionary, which the restart path, the health check and cleanup all share. Two
 * named pipe servers feed heartbeat providers, and CheckComponentsRunning polls these and cycles
 * every worker when a heartbeat is lost. Terminate stops restarts on the tracked workers and kills
 * them along with any orphans.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Timers;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Powershell;
using GarleVik.Utils;
using BelsaVik.Communication.Decoders;
using BelsaVik.Communication.NamedPipes;
using BelsaVik.Configuration;
using BelsaVik.Configuration.Remote;
using BelsaVik.Notifications.Service;
using BelsaVik.PackagePelvator;
using BelsaVik.Status;

namespace BelsaVik.Package;

public partial class PackageManager
{
    /// <summary>
    /// Pause in milliseconds between a worker's Exited event and RestartProcess. The wait goes
    /// through Task.Delay with _cancellation.Token, so cancelling that token skips the restart.
    /// </summary>
    private const int RestartDelayMs = 1000;
    /// <summary>
    /// Static, so it is computed once when the type loads. JVM_FLAGS points the Java heap dump
    /// folder under this path.
    /// </summary>
    private static string publicFolderPath = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), "Public");
    private GuiQueueManager _guiQueueManager;
    /// <summary>
    /// ThreadDump looks for this file in AdminRootPathProvider.RootPath.
    /// </summary>
    private const string JstackExe = "jstack.exe";

    private readonly ILogger _logger;
    /// <summary>
    /// Its token is passed to every delayed restart in ProcessTerminated.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private readonly RemoteConfigurationListener _listener;
    private readonly Powershell _powershell;

    /// <summary>
    /// Holds the current Process for each worker type. ProcessTerminated sets a value to null, and
    /// it stays null until RestartProcess stores the new process. Keys are added by StartPackages
    /// and RestartProcess.
    /// </summary>
    private Dictionary<AppType, Process> pelvatorAppsDictionary = new Dictionary<AppType, Process>();
    /// <summary>
    /// Checked by Start, StartPackages, RestartProcess and CheckComponentsRunning. While it is
    /// false, nothing is started or restarted and the health check reports healthy.
    /// </summary>
    private bool _agentEnabled;

    /// <summary>
    /// Fed by the pipe decoders. IsProcessAlive reads this state, and Started resets it after the
    /// matching workers are killed.
    /// </summary>
    private HearbeatProvider processorHeartbeat;
    private HearbeatProvider recorderHeartbeat;

    /// <summary>
    /// Also fed by the processor pipe decoder. It answers IsTaskLevelRecordingOn and gets the
    /// notification service from the constructor.
    /// </summary>
    private ProcessorStatusProvider processorStatusProvider;

    /// <summary>
    /// StartJava appends this class name to the Java arguments when they do not already contain it.
    /// </summary>
    private const string JavaMainClass = "com.pelvator.ai.client.ZenveRa";
    private Thread _thread;

    /// <summary>
    /// Prepended to every Java command line. The trailing space keeps it apart from the component
    /// arguments that follow.
    /// </summary>
    private string JVM_FLAGS = "-client -XX:MaxRAM=8g -XX:MaxRAMPercentage=12 -XX:+UseSerialGC -XX:+HeapDumpOnOutOfMemoryError -XX:HeapDumpPath=" + publicFolderPath + "\\PelvatorCache\\HeapDumps ";

    /// <summary>
    /// The processor pipe decoder updates both the heartbeat and the status provider. The recorder
    /// pipe updates only its heartbeat.
    /// </summary>
    private NamedPipeStatusServer processorStatusNamedPipe;
    private NamedPipeStatusServer recorderStatusNamedPipe;


    /// <summary>
    /// Built once in the constructor. Configuration changes made later do not reach these launch
    /// parameters.
    /// </summary>
    private PelvatorComponentArg JavaAppParam;
    private PelvatorComponentArg RecorderAppParam;
    private PelvatorComponentArg PrivaRiaAppParam;

    /// <summary>
    /// Upper bound on attempts in KillOrphanJavaProcess and KillAllJava.
    /// </summary>
    private int maxRetries = 5;

    /// <summary>
    /// Time in milliseconds that each kill waits for the process to exit, so 10000 is ten seconds.
    /// </summary>
    private int waitInterval = 10000;

    /// <summary>
    /// Reads the remote generic configuration now, while building launch parameters, so the
    /// listener must already hold it. No process is started here.
    /// </summary>
    public PackageManager(ILogger logger,SupervisorConfiguration configuration,RemoteConfigurationListener listener,
        INotificationService notificationService)
    {
        _guiQueueManager = new GuiQueueManager(logger);
        _logger = logger;
        _cancellation = new CancellationTokenSource();
        _listener = listener;
        _powershell = new Powershell(logger);
        processorHeartbeat = new HearbeatProvider("Processor");
        recorderHeartbeat = new HearbeatProvider("Recorder");
        processorStatusProvider = new ProcessorStatusProvider(notificationService);

        processorStatusNamedPipe = new NamedPipeStatusServer(logger, "heartbeatProcessor",
            new ProcessorStatusMessageDecoder(logger, "Processor", processorHeartbeat, processorStatusProvider));
        recorderStatusNamedPipe = new NamedPipeStatusServer(logger, "heartbeatRecorder",
            new HearbeatDecoder(logger, "Recorder", recorderHeartbeat));

        // PreparePelvatorPackage returns null for types it does not handle. The three types used
        // here are all handled.
        JavaAppParam = PreparePelvatorPackage(_listener, configuration, AppType.JAVA);
        RecorderAppParam = PreparePelvatorPackage(_listener, configuration, AppType.RECORDER);
        PrivaRiaAppParam = PreparePelvatorPackage(_listener, configuration, AppType.PRIVARIA);

    }

    /// <summary>
    /// Only gates later calls. Setting it to false does not stop workers that are already running;
    /// Terminate does that.
    /// </summary>
    public void SetAgentEnabled(bool agentEnabled)
    {
        _agentEnabled = agentEnabled;
    }

    public bool GetAgentEnabled()
    {
        return _agentEnabled;
    }

    public void Start()
    {
        // StartPackages and RestartProcess repeat this guard, so a restart scheduled before a mode
        // change still does nothing.
        WorkingMode mode = _listener.GetGenericConfiguration().Mode;
        if (!_agentEnabled || mode == WorkingMode.PROD || mode == WorkingMode.RDP)
        {
            return;
        }

        // Clears processes from an earlier session so the new workers never run beside old ones.
        TerminateOrphanProcesses();

        StartPackages();
    }

    public void Terminate()
    {
        Cleanup();
    }

    /// <summary>
    /// Runs jstack for the pid with redirected output. It writes standard output to
    /// Public\PelvatorCache\logs\ThreadDump_&lt;pid&gt;_&lt;timestamp&gt;.log on the users' catalog
    /// drive, for example ThreadDump_1234_&lt;timestamp&gt;.log. Failures are logged, never thrown.
    /// </summary>
    private void ThreadDump(string pid)
    {
        try
        {
            string jstack = Path.Combine(AdminRootPathProvider.RootPath, JstackExe);
            _logger.Info("Execute thread dump on " + pid);
            string dumpFile = $@"Public\PelvatorCache\logs\ThreadDump_{pid}_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.log";
            string dumpPath = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), dumpFile);
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = jstack,
                    WorkingDirectory = AdminRootPathProvider.RootPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Arguments = pid
                }
            };
            process.Start();
            // Output is read to the end before the file is written, so the dump holds everything
            // jstack printed.
            string content = process.StandardOutput.ReadToEnd();
            File.WriteAllText(dumpPath, content);
            string errorText = process.StandardError.ReadToEnd();
            if (!string.IsNullOrEmpty(errorText))
            {
                _logger.Error("Thread dump failed: " + errorText);
            }
            process.WaitForExit();
            process.Close();
        }
        catch (Exception e)
        {
            _logger.Error($"Execute thread dump error {e}");
        }
    }

    /// <summary>
    /// Sorts the ThreadDump files newest first by creation time, skips the first
    /// numberOfFilesToLeave and deletes the rest. Example: with five dumps and 3 to leave, the two
    /// oldest are deleted.
    /// </summary>
    private void RemoveOldThreadDumps(int numberOfFilesToLeave)
    {
        try
        {
            DirectoryInfo logs = new DirectoryInfo(Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), "Public\\PelvatorCache\\logs"));
            // Matches any file whose name contains ThreadDump, anywhere in the name.
            var files = logs.GetFiles().Where(fileInf => fileInf.Name.Contains("ThreadDump")).OrderByDescending(file => file.CreationTime);

            int number = 0;
            foreach (FileInfo file in files)
            {
                if (number < numberOfFilesToLeave)
                {
                    number++;
                    continue;
                }

                file.Delete();
            }
        }
        catch (Exception e)
        {
            _logger.Error("Error while removing thread dumps: " + e.Message);
        }
    }

    /// <summary>
    /// Returns true at once while the agent is disabled. Otherwise it restarts workers on heartbeat
    /// loss, then returns false if any tracked worker has exited or cannot be queried.
    /// </summary>
    public bool CheckComponentsRunning()
    {
        if (!_agentEnabled)
        {
            return true;
        }
        
        // When either heartbeat is lost, all three components are cycled together, not just the
        // silent one. Each heartbeat is asked once: every IsProcessAlive call moves its state.
        var processorAlive = processorHeartbeat.IsProcessAlive();
        var recorderAlive = recorderHeartbeat.IsProcessAlive();
        if (!processorAlive || !recorderAlive)
        {
            if (!processorAlive)
            {
                _logger.Error(processorHeartbeat.GetKillInfo());
            }

            if (!recorderAlive)
            {
                _logger.Error(recorderHeartbeat.GetKillInfo());
            }

            // Only a lost processor heartbeat triggers a thread dump before the Java kill. A lost
            // recorder heartbeat kills Java without one.
            KillJavaByPID(!processorAlive);

            processorHeartbeat.Started();

            // Each killed worker's Exited handler schedules its own restart, so nothing is started
            // here.
            if (pelvatorAppsDictionary.ContainsKey(AppType.RECORDER))
            {
                KillProcessTree(pelvatorAppsDictionary[AppType.RECORDER]);
            }

            if (pelvatorAppsDictionary.ContainsKey(AppType.PRIVARIA))
            {
                KillProcessTree(pelvatorAppsDictionary[AppType.PRIVARIA]);
            }

            recorderHeartbeat.Started();
        }

        // A null entry left by ProcessTerminated throws on HasExited and lands in the catch. The
        // check therefore reports false during the second before a restart.
        foreach (var entry in pelvatorAppsDictionary)
        {
            try
            {
                if (entry.Value.HasExited)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        return true;
    }

    public bool IsTaskLevelRecordingOn()
    {
        return processorStatusProvider.IsTaskLevelRecordingOn();
    }

    /// <summary>
    /// Exceptions from either step are logged and end the cleanup.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            // Tracked workers go first, their Exited handlers off, so none is started again.
            foreach (var handle in pelvatorAppsDictionary.Values.Where(handle => handle != null).ToList())
            {
                CleanUpProcess(handle);
            }

            TerminateOrphanProcesses();
        }
        catch (Exception e)
        {
            _logger.Error("CleanUp error " + e.Message);
        }
    }

    /// <summary>
    /// Does nothing for a process that has already exited. Events are turned off before the kill,
    /// so ProcessTerminated never runs and no restart is scheduled.
    /// </summary>
    private void CleanUpProcess(Process handle)
    {
        try
        {
            if (handle.HasExited)
                return;
            _logger.Info($"Process shutdown [pid: {handle.Id}]");
            handle.EnableRaisingEvents = false;
            KillProcessTree(handle);
            handle?.Dispose();
        }
        catch (Exception)
        {
            _logger.Error(
                $"Unable to kill process [PID = {handle.Id}, name = {handle.ProcessName}]");
        }
    }

    /// <summary>
    /// Reads a pid from ..\pid.txt, relative to the current directory, and acts only if that pid
    /// belongs to the configured Java executable. It can take a thread dump first, then force-kills
    /// the process with taskkill run through PowerShell. A missing file or a pid with no process
    /// ends in the catch and is logged.
    /// </summary>
    private void KillJavaByPID(bool doThreadDump = false)
    {
        try
        {
            string pid = File.ReadAllText("..\\pid.txt");

            if (!string.IsNullOrEmpty(pid))
            {
                if (!int.TryParse(pid.Trim(), out int pidNumber))
                {
                    _logger.Error("Invalid java pid: " + pid);
                    return;
                }

                // GetProcessById throws when no process has this id, and the catch logs it.
                if (!IsClientJava(Process.GetProcessById(pidNumber)))
                    return;

                if (doThreadDump)
                {
                    // Keeps three older dumps before adding a new one, so at most four remain
                    // afterwards.
                    RemoveOldThreadDumps(3);
                    ThreadDump(pid);
                }
                string taskKill = "taskkill /pid " + pidNumber + " /f";
                _logger.Debug("Kill java component (if running) pid " + pid);
                _powershell.RunCommand(taskKill);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Makes up to maxRetries attempts, 500 ms apart, to kill the Java process named in ..\pid.txt.
    /// It stops early when that pid is not the configured Java executable or when the killed
    /// process has exited. Parse errors and a missing process are ignored, and the next attempt
    /// runs.
    /// </summary>
    private void KillOrphanJavaProcess()
    {
        _logger.Info("Check if there is orphan PelvatorJava process");
        
        for (int i = 1; i <= maxRetries; i++)
        {
            string pid;
            try
            {
                pid = File.ReadAllText("..\\pid.txt");
            }
            catch
            {
                pid = "69696969";
            }

            if (!string.IsNullOrEmpty(pid))
            {
                try
                {
                    var process = Process.GetProcessById(Int32.Parse(pid));
                    // A pid left from an earlier session may now be another program's.
                    if (!IsClientJava(process)) break;
                    _logger.Info($"killing Orphan PelvatorJava process {process.Id}");
                    process.Kill();
                    // Waits at most waitInterval. A process still running after that leads to
                    // another attempt.
                    process.WaitForExit(waitInterval);
                    if (process.HasExited)
                    {
                        break;
                    }
                }
                catch
                {
                    //ignored 
                }
            }

            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Kills every javaw process whose executable path passes IsOurJava. It returns true once a
    /// pass leaves none alive, and false after maxRetries passes or on any exception.
    /// </summary>
    private bool KillAllJava()
    {
        bool aliveProcesses = false;
        for (int i = 1; i <= maxRetries; i++)
        {
            try
            {
                // MainModule can throw for a process this one cannot open. That exception ends the
                // whole call with false.
                var processes = Process.GetProcessesByName("javaw")
                    .Where((process => IsOurJava(process.MainModule.FileName)));
                foreach (var process in processes)
                {
                    _logger.Info($"Try to kill java instance {process.MainModule.FileName}  {process.Id}");
                    process.Kill();
                    process.WaitForExit(waitInterval);
                    if (!process.HasExited)
                    {
                        aliveProcesses = true;
                    }

                    process.Dispose();
                }

                if (!aliveProcesses)
                    return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Kill java exception " + ex.Message);
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// A case-sensitive substring test on the executable path. A null path is never a match.
    /// </summary>
    public static bool IsOurJava(string filepath)
    {
        return filepath != null && filepath.Contains("Roaming\\ZenveRa");
    }

    /// <summary>
    /// Requires an exact, case-insensitive match with the configured Java path plus executable,
    /// which is stricter than IsOurJava.
    /// </summary>
    private bool IsClientJava(Process process)
    {
        return string.Equals(process.MainModule.FileName, JavaAppParam.Path + JavaAppParam.Executable, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Starts the recorder first, then Java, then PrivaRia, overwriting any earlier entry for each.
    /// The Process is stored even when its start failed, because the start methods log the failure
    /// and still return it.
    /// </summary>
    private void StartPackages()
    {
        WorkingMode mode = _listener.GetGenericConfiguration().Mode;
        if (!_agentEnabled || mode == WorkingMode.PROD || mode == WorkingMode.RDP)
        {
            return;
        }
        
        // start recorder
        var recorderProcess = StartProcess(AppType.RECORDER, RecorderAppParam);
        if (pelvatorAppsDictionary.ContainsKey(AppType.RECORDER))
        {
            pelvatorAppsDictionary[AppType.RECORDER] = recorderProcess;
        }
        else
        {
            pelvatorAppsDictionary.Add(AppType.RECORDER, recorderProcess);
        }
        
        // start java
        var javaProcess = StartProcess(AppType.JAVA, JavaAppParam);
        if (pelvatorAppsDictionary.ContainsKey(AppType.JAVA))
        {
            pelvatorAppsDictionary[AppType.JAVA] = javaProcess;
        }
        else
        {
            pelvatorAppsDictionary.Add(AppType.JAVA, javaProcess);
        }

        // start ocr
        var ocrProcess = StartProcess(AppType.PRIVARIA, PrivaRiaAppParam);
        if (pelvatorAppsDictionary.ContainsKey(AppType.PRIVARIA))
        {
            pelvatorAppsDictionary[AppType.PRIVARIA] = ocrProcess;
        }
        else
        {
            pelvatorAppsDictionary.Add(AppType.PRIVARIA, ocrProcess);
        }
    }

    /// <summary>
    /// Returns null for any other type, including RECORDER_ADMIN.
    /// </summary>
    private Process StartProcess(AppType appType, PelvatorComponentArg arg)
    {
        if (appType == AppType.JAVA)
        {
            return StartJava(arg);
        }
        else if (appType == AppType.RECORDER)
        {
            return StartLowLevelComponent(arg, AppType.RECORDER);
        }
        else if (appType == AppType.PRIVARIA)
        {
            return StartLowLevelComponent(arg, AppType.PRIVARIA);
        }

        return null;
    }

    /// <summary>
    /// Same dispatch, but with the launch parameters stored at construction. RestartProcess uses
    /// this overload.
    /// </summary>
    private Process StartProcess(AppType appType)
    {
        if (appType == AppType.JAVA)
        {
            return StartJava(JavaAppParam);
        }
        else if (appType == AppType.RECORDER)
        {
            return StartLowLevelComponent(RecorderAppParam, AppType.RECORDER);
        }
        else if (appType == AppType.PRIVARIA)
        {
            return StartLowLevelComponent(PrivaRiaAppParam, AppType.PRIVARIA);
        }

        return null;
    }

    private Process StartJava(PelvatorComponentArg arg)
    {
        var parameters = arg.BuildProcessArgParameters();
        parameters = JVM_FLAGS + parameters;
        // BuildClasspathParameters also deletes files, so every Java start, restarts included,
        // runs those deletions.
        parameters = parameters.Replace("@JAR_PATH@", BuildClasspathParameters());
        if (!parameters.Contains(JavaMainClass))
        {
            parameters = parameters + " " + JavaMainClass;
        }

        var process = new Process()
        {
            StartInfo =
            {
                FileName = arg.Path + arg.Executable,
                Arguments = parameters,
                WorkingDirectory = arg.Workdir,
                UseShellExecute = false
            }
        };
        try
        {
            // The handler is attached and events enabled before Start. A failed start is only
            // logged, and the unstarted process is still returned.
            process.Exited += (e, _) => ProcessTerminated(AppType.JAVA, process);
            process.EnableRaisingEvents = true;
            process.Start();
            _logger.Info($"Started process {process.Id} java :{parameters}");
        }
        catch (Exception e)
        {
            _logger.Error("Exception during start Java App " + e.Message);
        }

        return process;
    }
    
    /// <summary>
    /// The working directory is arg.Workdir resolved against the parent of the application base
    /// directory. The executable path is joined to it by plain concatenation, so Workdir must end
    /// with a path separator.
    /// </summary>
    private Process StartLowLevelComponent(PelvatorComponentArg arg, AppType appType)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        string parentDir =
            Path.GetFullPath(Path.Combine(baseDir, ".."));
        var newPath = Path.Combine(parentDir, arg.Workdir);
        var psi = new ProcessStartInfo
        {
            FileName = newPath + arg.Executable,
            Arguments = arg.BuildProcessArgParameters(),
            WorkingDirectory = newPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var process = new Process();
        process.StartInfo = psi;
        process.Exited += (e, _) => ProcessTerminated(appType, process);
        process.EnableRaisingEvents = true;
        try
        {
            process.Start();
            // Their output is read and dropped, so a full pipe never blocks the component.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _logger.Info(
                $"Started process {process.Id} {appType.ToString()} :{arg.BuildProcessArgParameters()}");
        }
        catch (Exception e)
        {
            _logger.Error("Exception during start " + appType.ToString() + " App: " + e.Message);
        }

        return process;
    }

    /// <summary>
    /// Runs on a worker's Exited event. It clears the worker's entry, disposes the process and,
    /// unless Refresh or logging threw, schedules RestartProcess after RestartDelayMs.
    /// </summary>
    private void ProcessTerminated(AppType package, Process process)
    {
        bool errorOccured = false;
        try
        {
            process.Refresh();
            process.Exited -= (e, _) => ProcessTerminated(package, process);
            _logger.Error($"Process terminated. Restarting. [name={package.ToString()}, pid={process.Id}]");
        }
        catch (Exception)
        {
            errorOccured = true;
        }
        finally
        {
            // In finally, so the entry is cleared even when the steps above threw. The null marks
            // the worker as down for CheckComponentsRunning and KillProcessTree.
            pelvatorAppsDictionary[package] = null;
            process.Dispose();
        }

        if (!errorOccured)
        {
            // OnlyOnRanToCompletion means the restart runs only if the delay finished. A cancelled
            // token skips the restart.
            Task.Delay(RestartDelayMs, _cancellation.Token)
                .ContinueWith(x => RestartProcess(package), TaskContinuationOptions.OnlyOnRanToCompletion)
                .ContinueWith(x => _logger.Info("Task canceled [name=" + package.ToString() + "]"),
                    TaskContinuationOptions.OnlyOnCanceled)
                .ContinueWith(x => _logger.Error("Task failure [name=" + package.ToString() + "]"),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Works in processor\pelvator-processor\BOOT-INF\lib under the parent of the base directory.
    /// It first deletes a docmillOCR-1.0 file if one exists, then the listed jars, the legacy
    /// classes and the legacy directories. It returns the jar paths joined into one quoted string.
    /// </summary>
    private string BuildClasspathParameters()
    {
        var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        var parentDir = currentDir.Parent.FullName;
        parentDir = Path.Combine(parentDir, "processor", "pelvator-processor", "BOOT-INF", "lib");
        string[] filenames = Directory.GetFiles(parentDir, "*.jar");

        // At most one docmillOCR-1.0 file is deleted. The jar list is read again afterwards, so
        // the deleted file is not on the classpath.
        foreach (var file in Directory.GetFiles(parentDir, "docmillOCR*"))
        {
            if (file != null && file.Contains("docmillOCR-1.0"))
            {
                try
                {
                    File.Delete(file);
                    _logger.Info("File deleted: " + file);
                    filenames = Directory.GetFiles(parentDir, "*.jar");
                    break;
                }
                catch (IOException e)
                {
                    _logger.Error("Error deleting file " + file + ": " + e.Message);
                }
            }
        }

        // Names carry no extension; DeleteDuplicates appends .jar to each.
        var duplicates = new List<string>();
        duplicates.Add("animal-sniffer-annotations-1.21");
        duplicates.Add("aspectjweaver-1.9.20");
        duplicates.Add("checker-qual-3.12.0");
        duplicates.Add("commons-io-2.6");
        duplicates.Add("disruptor-3.4.2");
        duplicates.Add("error_prone_annotations-2.14.0");
        duplicates.Add("failureaccess-1.0.1");
        duplicates.Add("grpc-api-1.51.0");
        duplicates.Add("grpc-client-spring-boot-starter-4.9.1");
        duplicates.Add("grpc-context-1.51.0");
        duplicates.Add("grpc-core-1.51.0");
        duplicates.Add("grpc-netty-shaded-1.51.0");
        duplicates.Add("grpc-protobuf-1.51.0");
        duplicates.Add("grpc-protobuf-lite-1.51.0");
        duplicates.Add("grpc-stub-1.51.0");
        duplicates.Add("guava-31.1-android");
        duplicates.Add("h2-2.1.214");
        duplicates.Add("httpcore5-5.2.2");
        duplicates.Add("httpcore5-h2-5.2.2");
        duplicates.Add("jackson-annotations-2.15.2");
        duplicates.Add("jackson-core-2.15.2");
        duplicates.Add("jackson-databind-2.15.2");
        duplicates.Add("jackson-datatype-jdk8-2.15.2");
        duplicates.Add("jackson-datatype-jsr310-2.15.2");
        duplicates.Add("jackson-module-parameter-names-2.15.2");
        duplicates.Add("jeromq-0.5.2");
        duplicates.Add("j2objc-annotations-1.3");
        duplicates.Add("lombok-1.18.26");
        duplicates.Add("micrometer-commons-1.11.4");
        duplicates.Add("micrometer-observation-1.11.4");
        duplicates.Add("perfmark-api-0.25.0");
        duplicates.Add("protobuf-java-3.21.7");
        duplicates.Add("proto-google-common-protos-2.9.0");
        duplicates.Add("reactor-core-3.5.10");
        duplicates.Add("slf4j-api-2.0.9");
        duplicates.Add("snakeyaml-1.33");
        duplicates.Add("spring-aop-6.0.12");
        duplicates.Add("spring-beans-6.0.12");
        duplicates.Add("spring-boot-3.1.4");
        duplicates.Add("spring-boot-autoconfigure-3.1.4");
        duplicates.Add("spring-context-6.0.12");
        duplicates.Add("spring-core-6.0.12");
        duplicates.Add("spring-expression-6.0.12");
        duplicates.Add("spring-integration-core-6.1.3");
        duplicates.Add("spring-integration-file-6.1.3");
        duplicates.Add("spring-integration-zeromq-5.4.0-M3");
        duplicates.Add("spring-jcl-6.0.12");
        duplicates.Add("spring-messaging-6.0.12");
        duplicates.Add("spring-retry-2.0.3");
        duplicates.Add("spring-tx-6.0.12");
        duplicates.Add("spring-web-6.0.12");
        duplicates.Add("spring-webmvc-6.0.12");
        duplicates.Add("annotations-13.0");
        duplicates.Add("grpc-services-1.51.0");
        duplicates.Add("grpc-spring-boot-starter-4.9.1");
        duplicates.Add("kotlin-stdlib-1.8.22");
        duplicates.Add("kotlin-stdlib-common-1.8.22");
        duplicates.Add("kotlin-stdlib-jdk7-1.8.22");
        duplicates.Add("kotlin-stdlib-jdk8-1.8.22");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final-linux-aarch_64");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final-linux-x86_64");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final-osx-aarch_64");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final-osx-x86_64");
        duplicates.Add("netty-tcnative-boringssl-static-2.0.61.Final-windows-x86_64");
        duplicates.Add("netty-tcnative-classes-2.0.61.Final");
        duplicates.Add("protobuf-java-util-3.21.7");

        DeleteDuplicates(parentDir, duplicates);

        // The later deletions target the processor's class tree, not the lib folder.
        parentDir = currentDir.Parent.FullName;
        parentDir = Path.Combine(parentDir, "processor", "pelvator-processor", "BOOT-INF", "classes", "com", "pelvator", "ai", "client", "domain", "chrome");
        var legacyFilesName = new List<string>();
        legacyFilesName.Add("HardcodedDevtoolsRegisterer");
        DeleteLegacyClasses(parentDir, legacyFilesName);
        var legacyDirectories = new List<string>();
        legacyDirectories.Add("dump");
        legacyDirectories.Add("injection");
        legacyDirectories.Add("instance");
        legacyDirectories.Add("report");
        legacyDirectories.Add("tab");
        DeleteLegacyDirectories(parentDir, legacyDirectories);

        parentDir = currentDir.Parent.FullName;
        parentDir = Path.Combine(parentDir, "processor", "pelvator-processor", "BOOT-INF", "classes", "com", "pelvator", "ai", "client", "domain", "message", "lowlevel");
        var legacyDirectoriesMessageLowlevel = new List<string>();
        legacyDirectoriesMessageLowlevel.Add("chrome");
        DeleteLegacyDirectories(parentDir, legacyDirectoriesMessageLowlevel);

        // Full jar paths are joined with semicolons and wrapped in quotes so they stay one
        // argument. Example: a.jar and b.jar give "<dir>\a.jar;<dir>\b.jar".
        var first = true;
        var sb = new StringBuilder();
        sb.Append("\"");
        foreach (var filename in filenames)
        {
            if (first)
            {
                first = false;
            }
            else
            {
                sb.Append(";");
            }

            sb.Append(filename);
        }

        sb.Append("\"");
        return sb.ToString();
    }

    /// <summary>
    /// Each name is used as an exact file pattern. First throws when nothing matches, and the catch
    /// logs that only at Debug level, so an absent jar is the normal case.
    /// </summary>
    private void DeleteDuplicates(string processorDirectory, List<string> duplicates)
    {
        foreach (var duplicate in duplicates)
        {
            try
            {
                var fileName = Directory.GetFiles(processorDirectory, duplicate + ".jar").First();
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    _logger.Info("File deleted: " + fileName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Error deleting file " + duplicate + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Same pattern as DeleteDuplicates, for .class files.
    /// </summary>
    private void DeleteLegacyClasses(string processorDirectory, List<string> legacyElements)
    {
        foreach (var legacyElement in legacyElements)
        {
            try
            {
                var fileName = Directory.GetFiles(processorDirectory, legacyElement + ".class").First();
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    _logger.Info("File deleted: " + fileName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Error deleting file " + legacyElement + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Matches directory names exactly and deletes each one recursively with its contents. A
    /// missing directory is logged only at Debug level.
    /// </summary>
    private void DeleteLegacyDirectories(string processorDirectory, List<string> legacyElements)
    {
        foreach (var legacyElement in legacyElements)
        {
            try
            {
                var dirName = Directory.GetDirectories(processorDirectory, legacyElement).First();
                if (Directory.Exists(dirName))
                {
                    Directory.Delete(dirName, true);
                    _logger.Info("Directory deleted: " + dirName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Error deleting directory " + legacyElement + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// When the guard fails, the entry stays null from ProcessTerminated, and
    /// CheckComponentsRunning keeps reporting false.
    /// </summary>
    private void RestartProcess(AppType package)
    {
        WorkingMode mode = _listener.GetGenericConfiguration().Mode;
        if (!_agentEnabled || mode == WorkingMode.PROD || mode == WorkingMode.RDP)
        {
            return;
        }

        // start app
        var process = StartProcess(package);
        if (!pelvatorAppsDictionary.ContainsKey(package))
        {
            pelvatorAppsDictionary.Add(package, process);
        }
        else
        {
            pelvatorAppsDictionary[package] = process;
        }
    }

    /// <summary>
    /// Flags are passed as the strings "True" and "False". recordingToJSON is "True" only in LOCAL
    /// mode. Types without a branch return null.
    /// </summary>
    private PelvatorComponentArg PreparePelvatorPackage(RemoteConfigurationListener listener, SupervisorConfiguration configuration, AppType appType)
    {
        var cfg = listener.GetGenericConfiguration();
        var net = configuration.Network;
        var offlineMode = "False";
        var deepTrace = "False";
        var recordingToJSON = "False";

        if (appType == AppType.JAVA)
        {
            if (net.OfflineMode)
            {
                offlineMode = "True";
            }

            if (net.DeepTrace)
            {
                deepTrace = "True";
            }

            if (WorkingMode.LOCAL.Equals(cfg.Mode))
            {
                recordingToJSON = "True";
            }

            var lastLogon = GetLastLogon();

            return PelvatorComponentBuilder.BuildProcessorJava(net.Storage, net.BaseUrl, net.ServerUrl, net.AdminUrl, offlineMode, deepTrace,
                recordingToJSON, lastLogon);
        }
        else if(appType == AppType.RECORDER)
        {
            // The recorder and recorder admin get only the current log level as text.
            return PelvatorComponentBuilder.BuildRecorder(listener.GetGenericConfiguration().LogLevel.ToString());
        }
        else if (appType == AppType.RECORDER_ADMIN)
        {
            return PelvatorComponentBuilder.BuildRecorderAdmin(listener.GetGenericConfiguration().LogLevel.ToString());
        }
        else if (appType == AppType.PRIVARIA)
        {
            return PelvatorComponentBuilder.BuildPrivaRia();
        }

        return null;
    }

    /// <summary>
    /// Waits for exit with no timeout. A kill that throws is logged, and the method returns
    /// normally.
    /// </summary>
    private void KillProcessTree(Process process)
    {
        // A worker that has exited is null here until its restart.
        if (process == null) return;
        try
        {
            _logger.Info($"Terminating {process.ProcessName}, pid: {process.Id}");
            process.Kill();
            process.WaitForExit();
        }
        catch
        {
            _logger.Error(
                $"Unable to kill process [PID = {process.Id}, name = {process.ProcessName}]");
        }
    }

    /// <summary>
    /// Kills only the first process found with this name and does not wait for it to exit. With no
    /// match it does nothing.
    /// </summary>
    private void KillOrphanLowLevelProcess(string processName)
    {
        _logger.Info("Check if there is orphan " + processName + " proces");
        var processes = Process.GetProcessesByName(processName);
        if (processes.Length >= 1)
        {
            _logger.Info($"killing Orphan {processName} process {processes[0].Id}");
            processes[0].Kill();
        }
    }

    /// <summary>
    /// Kills in this order: the pid-file Java, then every matching javaw, then ZenveRa and PrivaRia
    /// by name. An exception skips the remaining steps and is ignored.
    /// </summary>
    private void TerminateOrphanProcesses()
    {
        try
        {
            KillOrphanJavaProcess();
            KillAllJava();
            KillOrphanLowLevelProcess("ZenveRa");
            KillOrphanLowLevelProcess("PrivaRia");
        }
        catch (Exception)
        {
            //ignored
        }
    }
}
