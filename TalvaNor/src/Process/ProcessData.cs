using TalvaNor.Configuration;

namespace TalvaNor.Process;

/// <summary>
/// The figures of one application (a process name, a JAR path or a fixed agent key), summed over
/// its processes; the monitor adds later samples to the first one and counts them in
/// _processAvgUtil.
/// </summary>
public class ProcessData
{
    public string name;
    public string user;
    public decimal CPUUsage;
    public decimal MemoryUsage;
    public decimal MemoryUsagePrivate;
    public decimal IOUsage;
    public ProcessAvgUtil _processAvgUtil = new ProcessAvgUtil();

    public ProcessData(string name)
    {
        this.name = name;
    }

    public ProcessData(string name, long ioBytes) : this(name)
    {
        IOUsage = ioBytes;
    }

    public ProcessData(string name, decimal cpu, decimal io, decimal memoryWorking, decimal memoryPrivate, string user) : this(name)
    {
        CPUUsage = cpu;
        IOUsage = io;
        MemoryUsage = memoryWorking;
        MemoryUsagePrivate = memoryPrivate;
        this.user = user;
    }

    /// <summary>
    /// The agent's own: its Java and promtail keys, its executables (e.g. "ZenveRa.exe") and its JAR.
    /// </summary>
    public bool IsPelvator
    {
        get
        {
            var configuration = ConfigurationProvider.Get();
            return name == "PelvatorJava" || name == "PelvatorPromtail" ||
                   configuration.Executables.Any(executable => name.StartsWith(executable, StringComparison.OrdinalIgnoreCase)) ||
                   configuration.Java.Any(jar => name.EndsWith(jar, StringComparison.OrdinalIgnoreCase));
        }
    }

    public override string ToString() =>
        $"{name} cpu={CPUUsage}/{_processAvgUtil.CounterCpu} memory={MemoryUsage}/{_processAvgUtil.CounterMemory} " +
        $"private={MemoryUsagePrivate}/{_processAvgUtil.CounterMemoryPrivate} io={IOUsage}/{_processAvgUtil.CounterIo}";
}

/// <summary>
/// How many samples each sum holds; the first sample counts, so they start at 1.
/// </summary>
public class ProcessAvgUtil
{
    public int CounterCpu = 1;
    public int CounterMemory = 1;
    public int CounterMemoryPrivate = 1;
    public int CounterIo = 1;
}

/// <summary>
/// A parent process and how many children it has.
/// </summary>
public class ProcessFork
{
    public int pid;
    public string applicationName;
    public int numberOfForks = 1;

    public ProcessFork(int pid, string applicationName)
    {
        this.pid = pid;
        this.applicationName = applicationName;
    }
}
