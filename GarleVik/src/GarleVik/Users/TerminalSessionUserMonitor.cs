/*
 * Lists users of Remote Desktop Services sessions through the Cassia library, querying three
 * sources: this machine's own name as a remote server, the local server, and localhost as a remote
 * server. GetActiveSessionUsers joins all three lists, and GetActiveUsers then drops blank names
 * and duplicates. Every session with a non-null user account is counted, whatever its connection
 * state. A source that fails adds an empty list instead of aborting the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cassia;
using GarleVik.Log;
using GarleVik.Utils;

namespace GarleVik.Users
{
    public class TerminalSessionUserMonitor
    {
        private readonly ILogger _logger;
        private readonly ITerminalServicesManager _manager;
        private readonly string _terminalServerName;
        /// <summary>
        /// Shared by all three sources, so it holds the count from whichever query ran last.
        /// </summary>
        private int _activeTerminalSessionUsersCount;

        public TerminalSessionUserMonitor(ILogger logger)
        {
            _logger = logger;
            _terminalServerName = Environment.MachineName;
            _manager = new TerminalServicesManager();
            // The machine name is passed through StringUtils.Sha256Hash before it is logged.
            _logger.Info("Create terminal session:" +
                         $"[Machine={StringUtils.Sha256Hash(_terminalServerName)}]");
        }

        public List<string> GetActiveUsers()
        {
            return GetActiveSessionUsers().Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        }

        public List<string> GetActiveSessionUsers()
        {
            // Starts from the first source's list, which each call creates anew, and appends the
            // other two sources to it in place.
            var users = GetActiveRemoteSessionUsers(_terminalServerName);
            users.AddRange(GetActiveLocalSessionUsers());
            users.AddRange(GetActiveRDPUsers());
            return users;
        }

        private List<string> GetActiveRemoteSessionUsers(string serverName)
        {
            try
            {
                using (var server = _manager.GetRemoteServer(serverName))
                {
                    return GetActiveSessionUsers(server);
                }
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private List<string> GetActiveLocalSessionUsers()
        {
            try
            {
                using (var server = _manager.GetLocalServer())
                {
                    return GetActiveSessionUsers(server);
                }
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private List<string> GetActiveRDPUsers()
        {
            return GetActiveRemoteSessionUsers("localhost");
        }

        private List<string> GetActiveSessionUsers(ITerminalServer server)
        {
            var users = new List<string>();
            try
            {
                server.Open();
                users.AddRange(server.GetSessions().Where(session => session.UserAccount != null)
                    .Select(session => session.UserAccount.ToString()));
                
                // Logs only when this count differs from the previous query's count. For example,
                // 2 then 2 stays quiet, while 2 then 3 logs once.
                if (_activeTerminalSessionUsersCount != users.Count)
                {
                    _logger.Debug($"Active terminal session users: {users.Count}");
                    _activeTerminalSessionUsersCount = users.Count;
                }
                
                return users;
            }
            catch (Exception e)
            {
                _logger.Error($"Fetch terminal sessions issue: {e.Message}");
                return new List<string>();
            }
        }
    }
}
