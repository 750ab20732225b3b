/*
 * Restores saved HOD configuration and clears stored log files for each user found on the machine.
 * The constructor does all the work: it reads the app data path, builds three session monitors,
 * and collects logins from them and from WMI accounts. For each login with a matching app data
 * folder, it loads that user's HOD.db into the shared _database field. It then runs the cleanup
 * and the configuration restore, which both depend on that field being set first.
 */
using System.IO;
using System.Collections.Generic;
using System.Management;
using System;
using System.Linq;
using GarleVik.Apps.HodSupport;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Configuration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Users;
using GarleVik.Utils;
using Newtonsoft.Json;
using HodRestoreTool.Configuration;

namespace HodRestoreTool
{
	public class Restore
	{
		private const string ConfigFile = "../admin_config.json";
		private static PelvatorMainLogger _logger;
		private readonly ExplorerSessionsUserMonitor _explorerSessionsUserMonitor;
		private readonly string _pelvatorAppDataDir;
		private readonly TerminalSessionUserMonitor _terminalSessionUserMonitor;
		private readonly WmiSessionsUserMonitor _wmiSessionsUserMonitor;
		private HodDatabase _database;
		private bool _initialized;

		public bool Initialized
		{
			get => _initialized;
			set => _initialized = value;
		}

		public Restore(PelvatorMainLogger logger)
		{
			// Nothing in this class sets it back to false, so Initialized reports true once
			// construction finishes.
			_initialized = true;
			new Configuration.RestoreConfiguration();
			var updateConfiguration = ConfigurationProvider.Get();
			_pelvatorAppDataDir = updateConfiguration.AppDataPath;
			_logger = logger;
			// Sets the logger that UserUtils' static methods use.
			new UserUtils(_logger);

			_terminalSessionUserMonitor = new TerminalSessionUserMonitor(_logger);

			_explorerSessionsUserMonitor = new ExplorerSessionsUserMonitor(_logger);

			_wmiSessionsUserMonitor = new WmiSessionsUserMonitor(_logger);

			RestoreEveryUser();
		}

		private void RestoreConfiguration()
		{
			var results = _database.GetRestoreConfigurations();

			foreach (var result in results)
			{
				var configurator = new HodConfigurationUpdater(_logger, result.Key);

				var errors = configurator.Restore(result.Value);
				// A null error list counts as success, as does an empty one.
				if (errors?.Count > 0)
				{
					_logger?.Error($@"Problem with restoring configuration: [HOD = {result.Key}]");
				}
			}
		}

		private void CleanUpHistory()
		{
			RemoveLogs(HodDatabase.Patterns);
		}

		private static string GetLogin(string loginWithDomain)
		{
			var index = loginWithDomain.IndexOf("\\", StringComparison.Ordinal);

			if (index <= -1)
			{
				return loginWithDomain;
			}

			return loginWithDomain.Substring(index + 1, loginWithDomain.Length - index - 1);
		}

		private void RemoveLogs(List<string> patterns)
		{
			// Deletes files that match the patterns under the database's cleanup paths. A failure
			// is logged rather than thrown, so the configuration restore still runs afterwards.
			if (!Files.RemoveWithPattern(_database.GetCleanUpPaths(), patterns, out var error))
			{
				_logger?.Error($@"IBM IAccess logs cleanup issue: {error}");
			}
		}

		private void RestoreEveryUser()
		{
			var winUsers = GetWin32Users();
			var terminalUsers = _terminalSessionUserMonitor.GetActiveSessionUsers();
			var explorers = _explorerSessionsUserMonitor.GetActiveExplorerUsers();
			var wmiSessionsUsers = _wmiSessionsUserMonitor.GetActiveUsers();
			// Union already drops exact duplicates. Distinct after stripping domains also merges
			// one login reported both with and without a domain.
			var logins = terminalUsers
				.Union(explorers)
				.Union(wmiSessionsUsers)
				.Union(winUsers)
				.Select(user => GetLogin(user))
				.Distinct()
				.ToList();

			foreach (var login in logins)
			{
				var userPath = UserUtils.GetAppDataDirPath(login);
				// Skip users with no profile path or no app data folder. The path is built by
				// string concatenation, so _pelvatorAppDataDir must carry its own leading separator.
				if (string.IsNullOrEmpty(userPath) || !Directory.Exists(userPath + _pelvatorAppDataDir))
				{
					continue;
				}

				var dbFile = Path.Combine(userPath + _pelvatorAppDataDir, "HOD.db");

				_logger.Info($@"Database location: {dbFile}");

				// When Load returns null, this user is skipped, so the cleanup and restore never
				// run against a missing database.
				_database = HodDatabase.Load(dbFile);
				if (_database == null)
				{
					continue;
				}

				HodDatabase.EnableDebug(_logger);

				CleanUpHistory();

				RestoreConfiguration();
			}
		}

		private List<string> GetWin32Users()
		{
			var users = new List<string>();
			// Win32_Account also returns accounts with no active session, so their profiles are
			// covered too.
			var query = new SelectQuery("Win32_Account");
			using (var searcher = new ManagementObjectSearcher(query))
			{
				foreach (ManagementObject account in searcher.Get())
				{
					// The value comes back as an object, so null, empty and non-string values are
					// all skipped.
					var name = account["Name"];
					if (!string.IsNullOrEmpty(name as string))
					{
						users.Add((string) name);
					}
				}
			}

			return users;
		}
	}
}
