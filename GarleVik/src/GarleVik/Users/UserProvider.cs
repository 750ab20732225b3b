/*
 * Merges user names from the explorer, terminal-session and WMI monitors and logs the raw list. It
 * then drops blank names, strips any domain prefix and removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleVik.Log;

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

        public List<string> GetActiveUsers()
        {
            var users = new List<string>();
            users.AddRange(_explorer.GetActiveExplorerUsers());
            users.AddRange(_terminal.GetActiveUsers());
            users.AddRange(_wmi.GetActiveUsers());
            _logger.Debug($"Found active users: {String.Join(", ", users)}");
            return users.Where(s => !string.IsNullOrWhiteSpace(s)).Select(user => user.Split('\\').Last()).Distinct().ToList();
        }
    }
}
