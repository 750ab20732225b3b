/*
 * Registers each active local user with the server once per instance. Run takes the cleaned user
 * list from UserProvider and calls the member-ids endpoint for each user not yet registered. Each
 * call sends host name, agent version and IANA time-zone headers. A user is remembered only after
 * an OK response, so failures are retried on the next Run.
 */
using GarleVik.Log;
using GarleVik.Network;
using NodaTime.TimeZones;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace GarleVik.Users
{
    public class UserCreator
    {
        private readonly ILogger _logger;
        private readonly UserProvider _userProvider;
        private readonly string _serverUrl;
        private readonly string _endpoint = "/api/agent/organization-members/ids/";

        private const string HostName = "host-name";
        private const string UserName = "user-name";
        private const string AgentVersion = "agent-version";
        private const string TimeZoneHeader = "time-zone";

        /// <summary>
        /// Kept in memory only, so a new instance or process starts empty and registers every user
        /// again.
        /// </summary>
        private List<string> _existingUsers;

        public UserCreator(ILogger logger, string serverUrl)
        {
            _logger = logger;
            _serverUrl = serverUrl;
            _userProvider = new UserProvider(_logger);
            _existingUsers = new List<string>();
        }

        public void Run()
        {
            foreach (var user in _userProvider.GetActiveUsers())
            {
                // The try sits inside the loop so one user's failure does not stop the rest.
                try
                {
                    if (_existingUsers.Contains(user))
                        continue;
                    _logger.Debug($"Creating user: {user}");
                    // The account name is appended to the path as is, for example
                    // SERVER/api/agent/organization-members/ids/user1.
                    var endpoint = _serverUrl + _endpoint + user;
                    var headers = new Dictionary<string, string>
                    {
                        { HostName, Environment.MachineName },
                        { AgentVersion, GetAgentVersion() },
                        {TimeZoneHeader, GetIANATimeZoneFormat()}
                    };

                    if (RestCaller.Call(endpoint, out User _, headers, _logger) == HttpStatusCode.OK)
                    {
                        _existingUsers.Add(user);
                        _logger.Info($"User created: {user}");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Error creating user" + e.Message + "and stack " + e.StackTrace);
                }
            }
        }

        private string GetIANATimeZoneFormat()
        {
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;

            // NodaTime's Windows mapping turns a Windows id such as W. Europe Standard Time into
            // its primary TZDB id, Europe/Berlin. An id the mapping does not know is sent
            // unchanged.
            if (TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping
              .TryGetValue(timeZoneInfo.Id, out var alias))
            {
                return DateTimeZoneProviders.Tzdb[alias].Id;
            }
            else
            {
                return timeZoneInfo.Id;
            }
        }

        private string GetAgentVersion()
        {
            try
            {
                var agentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return agentVersion.Remove(agentVersion.LastIndexOf('.'));
            }
            catch(Exception e)
            {
                _logger.Error("Unable to GetAgentVersion " + e.Message);
                return string.Empty;
            }
        }
    }
}
