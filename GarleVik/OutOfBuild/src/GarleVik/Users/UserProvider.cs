/*
 * Merges the users reported by the explorer, terminal-session and WMI monitors into one list of
 * bare account names. All three monitors are built together in the constructor and queried in that
 * order on each call.
 */
using GarleVik.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleVik.Users
{
    public class UserProvider
    {
        private readonly ILogger _logger;
        private readonly ExplorerSessionsUserMonitor _explorer;
        private readonly TerminalSessionUserMonitor _terminal;
        private readonly WmiSessionsUserMonitor _wmi;
        public UserProvider(ILogger logger)
        {
            _logger = logger;
            _explorer = new ExplorerSessionsUserMonitor(logger);
            _terminal = new TerminalSessionUserMonitor(logger);
            _wmi = new WmiSessionsUserMonitor(logger);
        }


        /// <summary>
        /// Return a list of distinct user names and eliminates machine name prefixes
        /// </summary>
        public List<string> GetActiveUsers()
        {
            var users = new List<string>();
            users.AddRange(_explorer.GetActiveExplorerUsers());
            users.AddRange(_terminal.GetActiveUsers());
            users.AddRange(_wmi.GetActiveUsers());
            _logger.Debug($"Found active users: {string.Join(", ", users)}");
            return users
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(user => user.Split('\\').Last())
                .Distinct()
                .ToList();
        }
    }
}
