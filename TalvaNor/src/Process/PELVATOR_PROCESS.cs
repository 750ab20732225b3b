using System.Runtime.InteropServices;

namespace TalvaNor.Process;

/// <summary>
/// One row of the native ProcessMonitor buffer, read in place through a pointer: CPU in percent, IO
/// in KB/s, memory in MB, the texts NUL-terminated UTF-16.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct PELVATOR_PROCESS
{
    public int PID;
    public int parentPID;
    public float CPUUsage;
    public float IOUsage;
    public float MemoryUsage;
    public float MemoryUsagePrivate;
    private fixed char _name[260];
    private fixed char _commandLine[1024];
    private fixed char _userName[260];

    public string NameProcess
    {
        get { fixed (char* text = _name) return new string(text); }
    }

    public string commandLineProcess
    {
        get { fixed (char* text = _commandLine) return new string(text); }
    }

    public string userNameProcess
    {
        get { fixed (char* text = _userName) return new string(text); }
    }
}
