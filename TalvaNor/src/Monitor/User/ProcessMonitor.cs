/*
 * Collects resource usage per process and ranks it. Each Update takes a fresh process snapshot
 * from ProcStatistics and maps the per-PID network byte counts from NetworkPerformanceReporter to
 * process names. It folds both into name-keyed running totals, counts child processes per parent,
 * and fills fixed-size top lists: 15 for CPU and 5 each for memory, I/O, network and forks. The
 * totals keep growing across Updates until Refresh starts new dictionaries, so the rankings
 * reflect sums since the last Refresh. When sending optimizations are on, it also writes the
 * summed sent bytes of non-Pelvator processes to a file.
 */
using GarleVik.Log;
using TalvaNor.Configuration;
using TalvaNor.Metrics;
using TalvaNor.Network;
using TalvaNor.Pusher;
using TalvaNor.Process;
using TalvaNor.Remote;
using System.Diagnostics;
using GarleVik.Configuration.Metrics;
using System.Dynamic;
using GarleVik;
using GarleVik.Utils;

namespace TalvaNor.Monitor.User;

public class ProcessMonitor : Monitor
{
    public const int TopProcessCount = 5;
    public const int TopProcessCountCpu = 15;

    private ILogger _logger;

    private ProcessData[] _topProcessesCpu;
    private ProcessData[] _topProcessesMemory;
    private ProcessData[] _topProcessesIO;
    private ProcessData[] _topProcessesNetwork;
    /// <summary>
    /// Rebuilt on each Update from the network totals, holding only processes flagged IsPelvator.
    /// </summary>
    private List<ProcessData>? _pelvatorProcessesNetwork;
    private ProcessFork[] _topProcessesForks;
    /// <summary>
    /// Null until the first Update; sorted by fork count in ascending order.
    /// </summary>
    public List<ProcessFork> forkProcess;
    /// <summary>
    /// Running totals keyed by name. The first sample's ProcessData object for a name becomes its
    /// accumulator and is mutated by later samples.
    /// </summary>
    private Dictionary<string, ProcessData> avgMapOfProcess;
    private Dictionary<string, ProcessData> avgMapOfNetworkProcesses;
    private Dictionary<string, ProcessData> avgMapOfSentNetworkProcesses;
    private string _currentUser;

    public ProcessData[] TopCpu => _topProcessesCpu;
    public ProcessData[] TopMemory => _topProcessesMemory;
    public ProcessData[] TopIO => _topProcessesIO;
    public ProcessData[] TopNetwork => _topProcessesNetwork;
    public List<ProcessData>? PelvatorNetwork => _pelvatorProcessesNetwork;
    public ProcessFork[] TopForks => _topProcessesForks;

    private HashSet<ProcessData> _processes;
    public HashSet<ProcessData> AllNetworkProcesses = new HashSet<ProcessData>();

    public HashSet<ProcessData> AllSentNetworkProcesses = new HashSet<ProcessData>();

    /// <summary>
    /// Returns a new array, but its elements are the live accumulators once an Update has run.
    /// </summary>
    public ProcessData[] AllProcess => _processes.ToArray();

    public List<ProcessData> PelvatorSpecific => _processes.Where(statistics => statistics.IsPelvator).ToList();

    private NetworkPerformanceReporter _networkPerformanceReporter;

    private MetricsRuntimeConfiguration runtimeConfiguration;

    private string _networkFilePath;
    private bool _enableFunctionSendingOptimizations;

    public ProcessMonitor(ILogger logger, string currentUser)
    {
        _logger = logger;
        // Lies under the Public folder of the volume holding the users directory. The directory
        // must exist for the write in GetSentBytesExceptPelvator to succeed.
        _networkFilePath = PathUtil.GetVolumenDriveForUsersCatalog() + "\\Public\\PelvatorCache\\NetworkBandwidth";
        _topProcessesCpu = new ProcessData[TopProcessCountCpu];
        _topProcessesMemory = new ProcessData[TopProcessCount];
        _topProcessesIO = new ProcessData[TopProcessCount];
        _topProcessesForks = new ProcessFork[TopProcessCount];
        _topProcessesNetwork = new ProcessData[TopProcessCount];
        _pelvatorProcessesNetwork = new List<ProcessData>();
        avgMapOfProcess = new Dictionary<string, ProcessData>();
        avgMapOfNetworkProcesses = new Dictionary<string, ProcessData>();
        avgMapOfSentNetworkProcesses = new Dictionary<string, ProcessData>();
        // Taken here so that AllProcess and PelvatorSpecific return data before the first Update.
        _processes = ProcStatistics.GetProcessesToSend(currentUser, logger);
        _currentUser = currentUser;
        Init(currentUser);
    }

    public HashSet<ProcessData> GetAllProcessWithNetwork()
    {
        return avgMapOfNetworkProcesses.Values.ToHashSet();
    }

    /// <summary>
    /// The order matters: each averaging step reads the list refreshed just before it, and the top
    /// lists are ranked from the totals and the fork list built by the earlier steps.
    /// </summary>
    public override void Update()
    {
        UpdateProcessList();
        UpdateNetworkList();
        UpdateProcessNetworkAvgValue();
        UpdateProcessAvgValue();
        UpdateForkProcessList();
        UpdateTopProcesses();
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        // Read by GetSentBytesExceptPelvator during the next Update.
        _enableFunctionSendingOptimizations = enableFunctionSendingOptimizations;
    }

    private void UpdateProcessNetworkAvgValue()
    {
        foreach (var process in AllNetworkProcesses)
        {
            // Unlike the CPU path, the counter rises for every later sample, even a zero one.
            // Samples of 100, 0 and 50 bytes give IOUsage 150 with CounterIo raised twice.
            if (avgMapOfNetworkProcesses.ContainsKey(process.name))
            {
                avgMapOfNetworkProcesses[process.name].IOUsage += process.IOUsage;
                avgMapOfNetworkProcesses[process.name]._processAvgUtil.CounterIo += 1;
            }
            else
            {
                avgMapOfNetworkProcesses.Add(process.name, process);
            }
        }

        foreach (var process in AllSentNetworkProcesses)
        {
            if (avgMapOfSentNetworkProcesses.ContainsKey(process.name))
            {
                avgMapOfSentNetworkProcesses[process.name].IOUsage +=
                    process.IOUsage;
                avgMapOfSentNetworkProcesses[process.name]._processAvgUtil
                    .CounterIo += 1;
            }
            else
            {
                avgMapOfSentNetworkProcesses.Add(process.name, process);
            }
        }
    }

    private void UpdateNetworkList()
    {
        // Replaced on each Update, so these sets hold only the latest reporter readings, keyed by
        // name rather than PID.
        AllNetworkProcesses =
            CreateCacheProcessWithNetwork(_networkPerformanceReporter
                .GetMapOfProcessWithNetwork());

        AllSentNetworkProcesses =
            CreateCacheProcessWithNetwork(_networkPerformanceReporter
                .GetMapOfProcessWithSentNetwork());
    }

    public override void Refresh()
    {
        // The new dictionaries make the next Update start its totals from scratch.
        avgMapOfProcess = new Dictionary<string, ProcessData>();
        avgMapOfNetworkProcesses = new Dictionary<string, ProcessData>();
        avgMapOfSentNetworkProcesses = new Dictionary<string, ProcessData>();
    }

    private void UpdateProcessAvgValue()
    {
        // Several processes sharing a name within one snapshot are merged into a single total.
        foreach (var statistics in _processes)
        {
            if (avgMapOfProcess.ContainsKey(statistics.name))
            {
                avgMapOfProcess[statistics.name].CPUUsage += statistics.CPUUsage;
                // Counters rise only for non-zero samples. CPU readings of 10, 0 and 20 across
                // three Updates sum to 30, with the counter raised once beyond the first sample's
                // own.
                if (statistics.CPUUsage > 0)
                {
                    avgMapOfProcess[statistics.name]._processAvgUtil.CounterCpu += 1;
                }
                avgMapOfProcess[statistics.name].MemoryUsagePrivate += statistics.MemoryUsagePrivate;
                if (statistics.MemoryUsagePrivate > 0)
                {
                    avgMapOfProcess[statistics.name]._processAvgUtil.CounterMemoryPrivate += 1;
                }
                avgMapOfProcess[statistics.name].MemoryUsage += statistics.MemoryUsage;
                if (statistics.MemoryUsage > 0)
                {
                    avgMapOfProcess[statistics.name]._processAvgUtil.CounterMemory += 1;
                }
                avgMapOfProcess[statistics.name].IOUsage += statistics.IOUsage;
                if (statistics.IOUsage > 0)
                {
                    avgMapOfProcess[statistics.name]._processAvgUtil.CounterIo += 1;
                }
            }
            else
            {
                avgMapOfProcess.Add(statistics.name, statistics);
            }

            // Rebuilt inside the loop, but the running foreach keeps enumerating the original set;
            // after the loop, _processes holds the accumulators. An empty snapshot leaves
            // _processes empty.
            _processes = avgMapOfProcess.Values.ToHashSet();
        }
    }

    private void UpdateForkProcessList()
    {
        PELVATOR_PROCESS[] processes = ProcStatistics.listForFork;
        Dictionary<int, ProcessFork> forksByParent = new Dictionary<int, ProcessFork>();
        foreach (PELVATOR_PROCESS process in processes)
        {
            // Each child adds one to its parent's count. The first child of a parent creates the
            // entry, named after the parent found by PID.
            if (forksByParent.ContainsKey(process.parentPID))
                forksByParent[process.parentPID].numberOfForks++;
            else
            {
                try
                {
                    // A parent missing from the lookup gets no entry, so its children go
                    // uncounted.
                    if (ProcStatistics.DictionaryWithUniqueProcess.ContainsKey(process.parentPID))
                    {
                        ProcessData parent = ProcStatistics.DictionaryWithUniqueProcess[process.parentPID];
                        forksByParent.Add(process.parentPID, new ProcessFork(process.parentPID, parent.name));
                    }
                }
                catch
                {
                    // If the lookup throws, the parent PID is keyed to a placeholder with PID 0
                    // and the name "System".
                    forksByParent.Add(process.parentPID, new ProcessFork(0, "System"));
                }
            }
        }
        forkProcess = forksByParent.Values.ToList<ProcessFork>();
        forkProcess = forkProcess.OrderBy(pf => pf.numberOfForks).ToList();
    }

    public override void Print()
    {
        Console.WriteLine("Top Processes:");

        var count = 1;
        foreach (var process in _topProcessesCpu)
        {
            // Slots not yet filled are null, hence the null-conditional call.
            Console.WriteLine($"Top {count}: {process?.ToString()}");
            count = count + 1;
        }
    }

    private void Init(string username)
    {
        runtimeConfiguration = ConfigurationProvider.Get();
        // Needs the admin URL from configuration; UpdateNetworkList depends on this reporter.
        _networkPerformanceReporter = NetworkPerformanceReporter.Create(username, runtimeConfiguration.AdminUrl);

        // A single label stands for all processes.
        InitLabels(new List<string> { "Process" });
    }

    private void UpdateProcessList()
    {
        _processes = ProcStatistics.GetProcessesToSend(_currentUser, _logger);
    }


    private void UpdateTopProcesses()
    {
        UpdateTopCpu();
        UpdateTopMemory();
        UpdateTopIOOperations();
        UpdateTopForks();
        UpdateTopNetwork();
    }

    private HashSet<ProcessData> CreateCacheProcessWithNetwork(
        Dictionary<int, long> mapOfProcess)
    {
        HashSet<ProcessData> cache = new HashSet<ProcessData>();
        foreach (KeyValuePair<int, long> entry in mapOfProcess)
        {
            try
            {
                // PIDs not found in the process lookup are dropped, and any lookup error skips
                // only that entry.
                if (ProcStatistics.DictionaryWithUniqueProcess.ContainsKey(entry.Key))
                {
                    cache.Add(new ProcessData(
                        ProcStatistics.DictionaryWithUniqueProcess[entry.Key]
                            .name, entry.Value));
                }
            }
            catch
            {
            }
        }

        return cache;
    }

    private void UpdateTopNetwork()
    {
        List<ProcessData> allprocesses = avgMapOfNetworkProcesses.Values.ToHashSet().ToList();

        _pelvatorProcessesNetwork = allprocesses.FindAll(data => data.IsPelvator);
        GetSentBytesExceptPelvator();

        int count = 0;
        // Ranked by the accumulated byte total since the last Refresh.
        foreach (var statistics in allprocesses.OrderByDescending(x => x.IOUsage))
        {
            // Slots beyond the number of candidates are not cleared and keep whatever an earlier
            // Update wrote, or null.
            _topProcessesNetwork[count] = statistics;

            count = count + 1;

            if (count == TopProcessCount)
            {
                break;
            }
        }
    }

    private void GetSentBytesExceptPelvator()
    {
        if (_enableFunctionSendingOptimizations)
        {
            try
            {
                // These totals are sums since the last Refresh, so the written figure grows until
                // Refresh runs.
                List<ProcessData> otherProcesses = avgMapOfSentNetworkProcesses.Values.ToHashSet().ToList().FindAll(data => data.IsPelvator == false).ToList();
                decimal sentBytes = 0;
                foreach (var process in otherProcesses)
                {
                    sentBytes += process.IOUsage;
                }

                // Creates or truncates the file and closes it at once; WriteAllText then writes
                // the decimal total. Errors such as a missing directory are only logged.
                using (File.Create(_networkFilePath)) { }
                File.WriteAllText(_networkFilePath, sentBytes.ToString());
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
            }
        }
    }

    private void UpdateTopForks()
    {
        int count = 0;
        // Re-sorts by fork count in descending order, so the ascending order of forkProcess does
        // not affect which entries are picked.
        foreach (var statistics in forkProcess.OrderByDescending(x => x.numberOfForks))
        {
            _topProcessesForks[count] = statistics;

            count = count + 1;

            if (count == TopProcessCount)
            {
                break;
            }
        }
    }

    private void UpdateTopIOOperations()
    {
        var count = 0;
        foreach (var statistics in _processes.OrderByDescending(x => x.IOUsage))
        {
            _topProcessesIO[count] = statistics;

            count = count + 1;

            if (count == TopProcessCount)
            {
                break;
            }
        }
    }

    private void UpdateTopCpu()
    {
        int count = 0;
        // Ranks by summed CPU since the last Refresh and takes up to 15 entries rather than 5.
        foreach (var statistics in _processes.OrderByDescending(x => x.CPUUsage))
        {
            _topProcessesCpu[count] = statistics;

            count = count + 1;

            if (count == TopProcessCountCpu)
            {
                break;
            }
        }
    }

    private void UpdateTopMemory()
    {
        var count = 0;
        foreach (var statistics in _processes.OrderByDescending(x => x.MemoryUsage))
        {
            _topProcessesMemory[count] = statistics;

            count = count + 1;

            if (count == TopProcessCount)
            {
                break;
            }
        }
    }
}
