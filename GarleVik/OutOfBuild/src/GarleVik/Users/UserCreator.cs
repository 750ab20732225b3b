/*
 * Registers each user reported by UserProvider with the server through the organization-member
 * endpoint, one call per user name, sending the machine name and agent version as query
 * parameters. A user whose call returns HTTP 200 is remembered in _existingUsers and skipped by
 * later Run calls on the same instance. Any other status leaves the user to be tried again on the
 * next Run. An exception for one user is logged and does not stop the remaining users.
 */
using System;
using System.Collections.Generic;
using GarleVik.Log;
using System.Net;
using GarleVik.Configuration;
using GarleVik.Network;
using Newtonsoft.Json;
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
        /// <summary>
        /// Kept in memory only, so a new UserCreator starts empty and calls the endpoint again for
        /// every user.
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
                try
                {
                    if (_existingUsers.Contains(user))
                        continue;
                    _logger.Debug($"Creating user: {user}");
                   
                    Dictionary<string, string> queryParams = new Dictionary<string, string>
                    {
                        { HostName, System.Environment.MachineName },
                        { AgentVersion, GetAgentVersion() }
                    };

                    // Example: server "S" and user "user1" give
                    // "S/api/agent/organization-members/ids/user1".
                    var url = _serverUrl + _endpoint + user;

				    if(RestCaller.Call(url, out User u, queryParams, _logger) == HttpStatusCode.OK)
                    {
                        _existingUsers.Add(user);
                       _logger.Info($"User created: {user}");

                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error creating user{e.Message}");
                }
            }
        }

        private string GetAgentVersion()
        {
            try
            {
                string vString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return vString.Remove(vString.LastIndexOf('.'));
           }
             catch (Exception ex)
             {
                _logger.Error($"Unable to GetAgentVersion {ex.Message}");
                return string.Empty;
            }
        }
    }
}
