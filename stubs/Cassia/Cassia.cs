// Stand-in for the Cassia library (Windows terminal services sessions), which is not served:
// only the members the program calls. The sessions are this machine's logins as `who` lists them,
// each account written MACHINE\user.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Cassia
{
    public interface ITerminalServicesSession
    {
        NTAccount UserAccount { get; }
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();
        IList<ITerminalServicesSession> GetSessions();
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetRemoteServer(string serverName);
        ITerminalServer GetLocalServer();
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        /// <summary>
        /// Only this machine answers, by its name or as localhost.
        /// </summary>
        public ITerminalServer GetRemoteServer(string serverName)
        {
            if (!string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(serverName, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The server {serverName} is not reachable");
            }

            return new LocalServer();
        }

        public ITerminalServer GetLocalServer() => new LocalServer();

        private class Session : ITerminalServicesSession
        {
            public NTAccount UserAccount { get; set; }
        }

        private class LocalServer : ITerminalServer
        {
            private bool _open;

            public void Open() => _open = true;

            public IList<ITerminalServicesSession> GetSessions()
            {
                if (!_open) throw new InvalidOperationException("The server is not open");
                var startInfo = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var who = Process.Start(startInfo))
                {
                    var output = who.StandardOutput.ReadToEnd();
                    who.WaitForExit();
                    return output.Split('\n')
                        .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                        .Where(user => !string.IsNullOrEmpty(user))
                        .Select(user => (ITerminalServicesSession)new Session { UserAccount = new NTAccount(Environment.MachineName, user) })
                        .ToList();
                }
            }

            public void Dispose() => _open = false;
        }
    }
}
