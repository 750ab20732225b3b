/*
 * Finds and caches, per user name, the PID written to pid.txt. ReadPid works out the pid.txt path
 * from the location of a running ZenveRa executable and remembers that path per user. It reads the
 * file only while the cached PID is 0, and ResetPid sets the PID back to 0 so the next ReadPid
 * rereads the file. ReadPid returns 0 when no PID is known yet and -2 when anything throws.
 */
using System.Diagnostics;

namespace TalvaNor.Monitor;

/// <summary>
/// Caches, per user, the PID of the agent's Java process read from pid.txt beside ZenveRa.
/// </summary>
public static class JavaPidUtil
{
    private static Dictionary<string, int> mapOfUserJavaPid = new Dictionary<string, int>();
    private static Dictionary<string, string> mapOfUserPidFile = new Dictionary<string, string>();
    private static string _pidFile;

    public static int ReadPid(string username)
    {
        try
        {
            if (!mapOfUserJavaPid.ContainsKey(username))
            {
                mapOfUserJavaPid.Add(username, 0);
            }
            // The path is resolved once for each user and kept for that user.
            if (!mapOfUserPidFile.TryGetValue(username, out _pidFile) || string.IsNullOrEmpty(_pidFile))
            {
                // An empty stored path, as left when no ZenveRa process was running, makes the
                // lookup run again on the next call.
                InitPath(username);
                mapOfUserPidFile[username] = _pidFile;
            }

            var pid = mapOfUserJavaPid[username];
            // A non-zero cached PID is returned without touching the file until ResetPid clears
            // it.
            if (pid != 0)
            {
                return pid;
            }

            var pidFileExists = new FileInfo(_pidFile).Exists;
            if (pidFileExists is false)
            {
                return pid;
            }

            var text = File.ReadAllText(_pidFile);
            if (string.IsNullOrEmpty(text) is false)
            {
                // int.Parse throws on text that is not a whole number, which the catch turns into
                // -2.
                mapOfUserJavaPid[username] = int.Parse(text);
                pid = mapOfUserJavaPid[username];
            }

            return pid;
        }
        catch (Exception)
        {
            return -2;
        }
    }

    public static void ResetPid(string username)
    {
        mapOfUserJavaPid[username] = 0;
    }

    private static void InitPath(string username)
    {
        // Strips the recorder\ZenveRa.exe tail and appends pid.txt, so ...\recorder\ZenveRa.exe
        // becomes ...\pid.txt; an empty process path stays empty.
        _pidFile = GetProcessPath("ZenveRa", username);

        _pidFile = _pidFile.Replace("recorder\\ZenveRa.exe", "");
        if (string.IsNullOrEmpty(_pidFile) is false)
        {
            _pidFile += "pid.txt";
        }
    }

    /// <summary>
    /// Prefers a process whose executable path contains the user name, compared in lower case;
    /// otherwise takes the first process found, or returns an empty string when none is running.
    /// </summary>
    private static string GetProcessPath(string processName, string userName)
    {
        var processes = System.Diagnostics.Process.GetProcessesByName(processName);
        var user = userName.ToLower();
        foreach (var instance in processes)
        {
            if (instance.MainModule != null && instance.MainModule.FileName.ToLower().Contains(user))
            {
                return instance.MainModule.FileName;
            }
        }

        if (processes.Length == 0)
        {
            return "";
        }

        return processes[0].MainModule?.FileName;
    }
}
