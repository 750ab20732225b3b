/*
 * Polls every 2000 ms for the logins of active terminal sessions and compares them with the
 * previous poll's list. Logins that are new get a logon event, and logins that have gone get a
 * logoff event. Each event is written as its own JSON file under that user's roaming directory.
 * The first poll only records a baseline, so users already logged on at start get no logon event.
 */
using GarleVik.Event.SystemEvent;
using GarleVik.Log;
using GarleVik.Periodic;
using GarleVik.Users;
using GarleVik.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElneNor.Monitor
{
    public class SessionMonitor : Periodic
    {
        private const int PeriodMs = 2000;
        private readonly ILogger _logger;
        private List<string> _users;
        private readonly TerminalSessionUserMonitor _terminalSessionUserMonitor;

        public SessionMonitor(ILogger logger) : base(PeriodMs, logger)
        {
            _logger = logger;
            _terminalSessionUserMonitor = new TerminalSessionUserMonitor(logger);
        }

        protected override void Action()
        {
            CheckUsers();
        }       

        private void CheckUsers()
        {
            // Distinct keeps one entry per login, so a user with several sessions produces at most
            // one event per change.
            var users = _terminalSessionUserMonitor
                .GetActiveSessionUsers()
                .Select(user => UserUtils.GetLogin(user))
                .Distinct()
                .ToList();

            if (_users != null)
            {
                HandleLogins(users);

                HandleLogouts(users);
            }

            // Replaced only after both comparisons, which need the previous poll's list.
            _users = users;
        }

        private void HandleLogins(List<string> users)
        {
            // List.Contains is case-sensitive, so a login that changes only in letter case counts
            // as one logoff plus one logon.
            foreach (var login in users.Where(u => !_users.Contains(u)))
            {
                StoreSystemEvent(login, SystemEventType.SessionLogon);
            }
        }

        private void HandleLogouts(List<string> users)
        {
            foreach (var logoff in _users.Where(u => !users.Contains(u)))
            {
                StoreSystemEvent(logoff, SystemEventType.SessionLogoff);
            }
        }

        private void StoreSystemEvent(string user, SystemEventType eventType)
        {
            var sysEvent = new SystemEvent
            {
                SystemEventType = eventType,
                Timestamp = DateTime.Now,
                User = user
            };

            var roaming = UserUtils.GetRoamingDirPath(user);
            // With no roaming path, the event is dropped and only an error is logged.
            if(string.IsNullOrEmpty(roaming))
            {
                _logger.Error("Cannot store system event");

                return;
            }

            var folder = roaming + @"\ZenveRa\PelvatorSystemEvents";
            // A new GUID in each file name keeps events from overwriting each other in the shared
            // folder.
            var file = folder + @"\" + Guid.NewGuid() + ".json";

            try
            {
                Directory.CreateDirectory(folder);

                var serialized = JsonConvert.SerializeObject(sysEvent);
                File.WriteAllText(file, serialized);
            }
            catch (Exception e)
            {
                // Write failures are logged and swallowed, so the next poll still runs.
                _logger.Error($"Store system event error:{e}");
            }
        }
    }
}
