/*
 * Collects terminal-session user accounts from this machine in three ways through Cassia: as a
 * remote server named by the machine name, as the local server, and as a remote server named
 * localhost. GetActiveSessionUsers joins the three lists, which can repeat the same account.
 * GetActiveUsers then removes blank and exactly equal entries. Each source fails into its own
 * empty list, so one unreachable source does not block the others.
 */
using Cassia;
using GarleVik.Log;
using GarleVik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleVik.Users
{
    public class TerminalSessionUserMonitor
    {
        private readonly ILogger _logger;
        private readonly ITerminalServicesManager _manager;
        private readonly string _terminalServerName;

        /// <summary>
        /// Holds the count from the most recent single server query, not the combined total. The
        /// debug line therefore fires whenever two consecutive queries return different counts.
        /// </summary>
        private int _activeTerminalSessionUsersCount = 0;

        public TerminalSessionUserMonitor(ILogger logger)
        {
            _logger = logger;
            _terminalServerName = Environment.MachineName;
            _manager = new TerminalServicesManager();
            // Only a SHA-256 hash of the machine name goes into the log.
            _logger.Info($"Create terminal session:[Machine={StringUtils.Sha256Hash(_terminalServerName)}]");
        }

        public List<string> GetActiveUsers()
        {
            // Distinct compares case-sensitively, so user1 and USER1 both remain.
            return GetActiveSessionUsers()
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();
        }

        public List<string> GetActiveSessionUsers()
        {
            var users = GetActiveRemoteSessionUsers(_terminalServerName);
            users.AddRange(GetActiveLocalSessionUsers());
            users.AddRange(GetActiveRDPUsers());
            return users;
        }


        private List<string> GetActiveRemoteSessionUsers(string serverName)
        {
            try
            {
                // Errors while connecting or disposing are swallowed silently here. Errors while
                // reading sessions are logged by the overload that takes a server.
                using (ITerminalServer server = _manager.GetRemoteServer(serverName))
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
                using (ITerminalServer server = _manager.GetLocalServer())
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
            List<string> users = new();
            try
            {
                server.Open();
                users.AddRange(
                    server.GetSessions()
                        .Where(session => session.UserAccount != null)
                        .Select(session => session.UserAccount.ToString())
                );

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
