/*
 * Runs one update pass for the agent. PrepareUpdate checks the enabled flag and fetches each
 * user's parameters from the admin server, installing or removing browser plugins from them. It
 * then picks an active user and chooses the newer installer between the server's offer and a zip
 * found two folders above the working directory. DownloadInstallersAndUpdate decides whether admin
 * space and each user's space need work, syncing installer zips with the public cache. It then
 * unzips or downloads, stops running components and applies the installer through PerformUpdate,
 * which records the installed version. Version strings end in a two-digit attempt counter, split
 * off only for logging.
 */
using GarleVik;
using GarleVik.Component;
using GarleVik.Configuration.Installer;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Powershell;
using GarleVik.Users;
using GarleVik.Utils;
using GarleVik.Version;
using NorbeVo.Configuration;
using NorbeVo.Configuration.Installer;
using NorbeVo.Configuration.VersionInstalled;
using NorbeVo.Installer;
using NorbeVo.Mode;
using NorbeVo.Registry;
using NorbeVo.Users;
using User = NorbeVo.Users.User;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorbeVo.Update
{
    /// <summary>
    /// Holds per-pass state in fields: the active user, the admin parameters cached by
    /// GetIsHostExcluded and the _active flag. Run passes one after another on one instance; the
    /// methods share these fields and are not guarded for concurrent calls.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Relative to the process working directory, so the working directory decides where
        /// installer zips and unzipped folders are looked for. The trailing separator matters
        /// because several callers append file names to it directly.
        /// </summary>
        private const string ParentDir = @"../../";
        private const string JavaPath = @"\zulu21.38.21-ca-jre21.0.5-win_x64";
        /// <summary>
        /// Passed to Files.LeaveLastInstallerFiles for both the cache and ParentDir after a fresh
        /// admin download, so only the newest zip is meant to stay in each.
        /// </summary>
        private const int NumberOfInstallersToLeaveInCache = 1;

        /// <summary>
        /// These three keys name the query parameters sent with every parameters request in
        /// GetParameters and GetIsHostExcluded.
        /// </summary>
        private const string HostName = "host-name";
        private const string UserName = "user-name";
        private const string AgentVersion = "agent-version";
        private const string SupervisorServiceName = "BelsaVik";
        /// <summary>
        /// Installation type values put into InstallerConfiguration: UpdateModeArg for admin self
        /// update, InstallModeArg for both user-space component update and full install.
        /// </summary>
        private const string UpdateModeArg = "Update";
        private const string InstallModeArg = "InstallUser";

        private const int WaitForComponentTermination = 1; //minute

        /// <summary>
        /// An installer is any top-level .zip whose name contains this prefix; the extension test
        /// ignores case.
        /// </summary>
        private const string InstallerPrefix = "Pelvator";
        private const string InstallerExtension = ".zip";

        /// <summary>
        /// The first three paths are appended to a user's install folder (app data path plus
        /// _pelvatorAppDataDir) to verify versions after an update.
        /// </summary>
        private const string RecorderZenveRaExe = @"\recorder\ZenveRa.exe";
        private const string SupervisorPelvatorExe = @"\supervisor\BelsaVik.exe";
        private const string PrivaRiaExe = @"\PrivaRia\PrivaRia.exe";
        /// <summary>
        /// The next five paths are appended to ParentDir; if any of them fails the version check,
        /// NewAdminSpaceComponentsDetected reports that admin space needs an update.
        /// </summary>
        private const string ActivatorExe = @"\periodicals\activator\ElneNor.exe";
        private const string BootstrapperExe = @"\periodicals\bootstrapper\PelvatorBootstrapper.exe";
        private const string MonitorExe = @"\periodicals\TalvaNor\TalvaNor.exe";
        private const string PerfguardExe = @"\SolreRo\SolreRo.exe";
        private const string HostExe = @"\Host\ObveLix.exe";
        /// <summary>
        /// Resolved under the users volume's Public folder. PrepareUpdate reads it as a JSON
        /// boolean, and a false value stops the whole pass.
        /// </summary>
        private const string AgentEnabledFilePath = @"\PelvatorCache\AgentEnabled.json";

        /// <summary>
        /// The initializer is always replaced in the constructor by an absolute path on the users
        /// volume. The trailing backslash is required because file names are appended to it without
        /// a separator.
        /// </summary>
        private readonly string _cacheDir = "\\PelvatorCache\\";

        private readonly string _parametersEndpoint;
        private readonly string _adminUrl;
        private readonly string _serverUrl;
        private readonly string _baseUrl;
        private readonly string _storage;

        private readonly UpdateConfiguration _config;
        private readonly string _pelvatorAppDataDir;

        private readonly ILogger _logger;
        private readonly NetworkUtils _networkUtils;
        private readonly List<User> _users;

        /// <summary>
        /// False turns CheckUserVersion into a no-op that returns null, which removes the server as
        /// an installer source. It starts from the configuration and is cleared after a failed self
        /// update.
        /// </summary>
        private volatile bool _active;
        /// <summary>
        /// Starts true and is reset in every PrepareUpdate from the active user's flag and from
        /// whether the server offered an installer. Only admin-space self update reads it.
        /// </summary>
        private bool AutoUpdateDisabled = true;

        private CancellationTokenSource _cancellationToken;

        private string _userAppDataPath;
        private Powershell _powershell;
        /// <summary>
        /// Filled only by GetIsHostExcluded on an OK response and set to null when that call
        /// throws. Promtail updates read whatever value the latest call left.
        /// </summary>
        private GenericConfiguration _agentParameters;
        private readonly UserCreator _userCreator;

        private Promtail _promtail;
        private Restart _restart;

        /// <summary>
        /// The last user in _users whose parameters ask for user-space unpacking, or the first user
        /// when no parameters arrived at all. It drives the server version check and admin self
        /// update.
        /// </summary>
        private User _activeUser;
        private readonly EvdaVex _evdaVex;

        private UsersMonitor _usersMonitor;

        /// <summary>
        /// Stores the URLs, users and storage as given and builds the helper objects. Nothing is
        /// fetched or touched on disk until PrepareUpdate runs.
        /// </summary>
        public Updater(Config config, string adminUrl, string serverUrl, string baseUrl, ILogger logger, List<User> users,
            string storage, UsersMonitor usersMonitor)
        {
            _config = config.UpdateConfiguration;
            // Auto update starts disabled when the generic configuration says so; CheckUserVersion
            // then returns null for every user.
            _active = !config.GenericConfiguration.DisableAutoUpdate;
            _pelvatorAppDataDir = _config.AppDataPath;

            _logger = logger;

            _networkUtils = new NetworkUtils(adminUrl, logger, config.UpdateConfiguration);

            _adminUrl = adminUrl;

            _serverUrl = serverUrl;
            _baseUrl = baseUrl;
            _storage = storage;

            _users = users;

            // For example, a users volume of C: gives C:\Public\PelvatorCache\, the same folder
            // AgentEnabled.json and cleanAgentWithOldVersions use.
            _cacheDir = PathUtil.GetVolumenDriveForUsersCatalog() + "\\Public\\PelvatorCache\\";

            _powershell = new Powershell(logger);

            // The user name is appended to this prefix on each call, so the endpoint ends with a
            // slash followed by the name.
            _parametersEndpoint = adminUrl + "/api/agent/parameters/";

            _promtail = new Promtail(logger, _users, _config, _networkUtils);
            _restart = new Restart(logger);
            _evdaVex = new EvdaVex(logger);
            _userCreator = new UserCreator(_logger, serverUrl);
            _usersMonitor = usersMonitor;
        }

        /// <summary>
        /// Takes the product version of NorbeVo.exe in the working directory and passes it to
        /// FilePelvatorUtils. Those helpers prune directories and zip files against that version in
        /// two places: the folder two levels above the working directory and the public cache.
        /// </summary>
        public void cleanAgentWithOldVersions()
        {
            _logger.Info($"Clean Public space and admin space");
            var updaterFolder = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "..\\..\\"));
            var productVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Directory.GetCurrentDirectory(), "NorbeVo.exe")).ProductVersion;
            FilePelvatorUtils.DeleteNonMatchingDirectories(updaterFolder, productVersion, _logger);
            FilePelvatorUtils.DeleteNonMatchingZipFiles(updaterFolder, productVersion, _logger);
            var publicSpace = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), "Public", "PelvatorCache");
            FilePelvatorUtils.DeleteNonMatchingDirectories(publicSpace, productVersion, _logger);
            FilePelvatorUtils.DeleteNonMatchingZipFiles(publicSpace, productVersion, _logger);
        }

        /// <summary>
        /// Returns true only when DownloadInstallersAndUpdate reports that an admin or user-space
        /// update ran. Any exception in the pass is logged by stack trace and yields false.
        /// Scheduled user tasks are registered at the end of every pass that gets past the early
        /// returns.
        /// </summary>
        public bool PrepareUpdate()
        {
            var updateHappened = false;

            try
            {
                try
                {
                    // A missing or unreadable AgentEnabled.json lands in the catch below and the
                    // pass goes on. Only a readable false ends it here.
                    _userCreator.Run();

                    // Checking if agent is enabled
                    if (!JsonConvert.DeserializeObject<bool>(File.ReadAllText(PathUtil.GetVolumenDriveForUsersCatalog() + "\\Public" + AgentEnabledFilePath)))
                    {
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    _logger.Info($"Reading {AgentEnabledFilePath} failed, Update will continue. Exception: " + exc.Message);
                }

                // Cleaning unzipped folders.
                RemoveUnzippedFolders();

                bool firstRun = true;
                // Each user's server parameters decide plugin setup for that user. A user without
                // parameters (null from a failed or non-OK call) is left as it is and does not
                // count towards firstRun.
                foreach (var user in _users)
                {
                    GenericConfiguration parameters = GetParameters(user.UserName);
                    // With extensions enabled, the host plugin goes into all three browsers but
                    // the user plugin into only two. With extensions disabled, both kinds are
                    // removed from all three.
                    if (parameters != null && parameters.enableExtension)
                    {
                        // Extension Setup installation
                        if (GenericConfiguration.CheckInstallParamParameter(parameters, "Host"))
                        {
                            PluginInstaller.InstallHostPlugin(BrowserEnum.Chrome);
                            PluginInstaller.InstallHostPlugin(BrowserEnum.Edge);
                            PluginInstaller.InstallHostPlugin(BrowserEnum.Firefox);
                        }

                        if (GenericConfiguration.CheckInstallParamParameter(parameters, "User"))
                        {
                            PluginInstaller.InstallUserPlugin(BrowserEnum.Chrome, user.UserNameWithDomain, _users);
                            PluginInstaller.InstallUserPlugin(BrowserEnum.Edge, user.UserNameWithDomain, _users);
                        }
                    }
                    else if (parameters != null)
                    {
                        if (GenericConfiguration.CheckInstallParamParameter(parameters, "User"))
                        {
                            PluginInstaller.UninstallUserPlugin(BrowserEnum.Chrome, user.UserNameWithDomain, _users);
                            PluginInstaller.UninstallUserPlugin(BrowserEnum.Edge, user.UserNameWithDomain, _users);
                            PluginInstaller.UninstallUserPlugin(BrowserEnum.Firefox, user.UserNameWithDomain, _users);
                        }

                        if (GenericConfiguration.CheckInstallParamParameter(parameters, "Host"))
                        {
                            PluginInstaller.UninstallHostPlugin(BrowserEnum.Chrome);
                            PluginInstaller.UninstallHostPlugin(BrowserEnum.Edge);
                            PluginInstaller.UninstallHostPlugin(BrowserEnum.Firefox);
                        }
                    }

                    if (parameters != null)
                    {
                        // One user with parameters is enough to leave first-run mode. Later users
                        // overwrite _activeUser, so the last user with unpackUserSpace wins.
                        firstRun = false;
                        user.DisableAutoUpdate = parameters.DisableAutoUpdate;
                        user.EnableExtension = parameters.enableExtension;
                        user.UnpackUserSpace = parameters.unpackUserSpace;

                        _logger.Info($"Parameters for user: {user.UserName} " +
                                     $"UnpackUserSpace {user.UnpackUserSpace} " +
                                     $"DisableAutoUpdate {user.DisableAutoUpdate} " +
                                     $"EnableExtension {user.EnableExtension} ");

                        if (user.UnpackUserSpace)
                        {
                            _activeUser = user;
                        }
                    }
                }

                // First run defaults
                if (firstRun)
                {
                    // Used when no user got parameters at all. An empty _users list throws here
                    // and the outer catch returns false.
                    _activeUser = _users.First();
                }

                if (_activeUser == null || string.IsNullOrEmpty(_activeUser.UserName))
                {
                    _logger.Info("No active user with enabled Agent found, quit");
                    return false;
                }

                // Null when auto update is off, the user name is empty or the server has nothing;
                // the offline installer may still be chosen below.
                var serverInfo = _activeUser != null ? CheckUserVersion(_activeUser.UserName) : null;

                // If found installer is exe skip update
                if (serverInfo != null && serverInfo.Name.EndsWith(".exe"))
                {
                    serverInfo = null;
                    _logger.Error("Installer for : " + _activeUser.UserName + " is not allowed (exe)!");
                }

                // Groups as (name set and user disabled) or no server offer. For example, an
                // enabled user whose server check returned null still disables admin self update.
                if (_activeUser.UserName != null && _activeUser.DisableAutoUpdate || serverInfo == null)
                {
                    _logger.Info($"AutoUpdateDisabled for : {_activeUser.UserName}");
                    AutoUpdateDisabled = true;
                }
                else if (!_activeUser.DisableAutoUpdate)
                {
                    AutoUpdateDisabled = false;
                }

                var storageInfo = OfflineUpdate();

                // A missing or non-numeric version parses to 0, and a tie goes to the server. For
                // example, server 12303 beats storage 12300, while a null server offer (0) loses
                // to any storage zip.
                int.TryParse(serverInfo?.Version, out var serverVersion);
                int.TryParse(storageInfo?.Version, out var storageVersion);
                var latestInstaller = serverVersion >= storageVersion ? serverInfo : storageInfo;

                if (latestInstaller == null)
                {
                    _logger.Info("No installer found in install folder nor on server");
                    return false;
                }

                // On a first run every user is forced to unpack user space with updates disabled.
                // That means a clean install happens where none exists, but UpdateUserSpace
                // refuses to replace an existing one.
                foreach (var user in _users)
                {
                    if (firstRun)
                    {
                        user.UnpackUserSpace = true;
                        user.DisableAutoUpdate = true;
                    }

                    var userInfo = CheckUserVersion(user.UserName);

                    // Users without a usable server answer, or whose answer is an .exe, fall back
                    // to the chosen installer. If they already have a VersionInstalled record, the
                    // version becomes "0". That keeps UsersVersionMismatch and UpdateUserSpace
                    // from touching their existing install.
                    if (userInfo == null || string.IsNullOrEmpty(userInfo.Version) || userInfo.Name.EndsWith(".exe"))
                    {
                        user.InstallerInfo = new InstallerInfo(latestInstaller);
                        if (VersionInstalled.Load(user.AppDataPath + _pelvatorAppDataDir) != null)
                        {
                            user.InstallerInfo!.Version = "0";
                        }
                    }
                    else
                    {
                        user.InstallerInfo = userInfo;
                    }

                    var userSpaceVersion = user.InstallerInfo.Version;
                    var userSpaceversionRetry = "0";
                    if (!string.IsNullOrEmpty(userSpaceVersion))
                    {
                        // Splits off the two-digit attempt counter for the log: 12303 becomes
                        // version 123, attempt 03. A one-character value such as 7 gives attempt 7
                        // and an empty version.
                        userSpaceversionRetry = userSpaceVersion[Math.Max(0, userSpaceVersion.Length - 2) ..];
                        userSpaceVersion = userSpaceVersion.Remove(Math.Max(0, userSpaceVersion.Length - 2));
                    }

                    _logger.Debug($"{user.UserName} version: {userSpaceVersion}, attempt {userSpaceversionRetry}");
                }

                if (latestInstaller != null)
                {
                    updateHappened = DownloadInstallersAndUpdate(latestInstaller, _activeUser);
                }

                // Runs after the update work and also when no update was needed, but not after the
                // earlier returns or an exception.
                ScheduledTasks.RegisterUserTasks(_logger, _usersMonitor, _config);
            }
            catch (Exception exc)
            {
                _logger.Error(exc.StackTrace ?? "");
            }

            return updateHappened;
        }

        /// <summary>
        /// Picks the newest installer zip in ParentDir and derives a numeric version from its name.
        /// It returns null when no zip matches and an InstallerInfo without version if anything
        /// throws. For example, Pelvator_12.3(1).zip splits into Pelvator and 12.3(1).zip, trimmed
        /// to 12.3. That has two dot parts, so its digits 123 get a 0 appended, giving version
        /// 1230.
        /// </summary>
        private InstallerInfo? OfflineUpdate()
        {
            var installer = new InstallerInfo();
            try
            {
                var parent = new DirectoryInfo(ParentDir);
                var installers = parent.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly)
                    .Where(f => f.Name.Contains(InstallerPrefix) && f.Name.EndsWith(InstallerExtension, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime.Year > 1601 ? f.LastWriteTime : f.CreationTime) // fixes NAS issue with year 1601 and sorts
                    .Select(f => f.Name).ToList();

                if (!installers.Any())
                {
                    return null;
                }

                var installerName = installers.FirstOrDefault();

                if (string.IsNullOrEmpty(installerName))
                {
                    return installer;
                }

                List<string?> trimmedParts = new List<string?>();
                if (installerName != null)
                {
                    var nameParts = installerName.Split('_');
                    foreach (string namePart in nameParts)
                    {
                        int index = namePart.IndexOf('(');
                        string trimmedPart = index > 0 ? namePart.Substring(0, index).Trim() : namePart;
                        trimmedParts.Add(trimmedPart);
                    }
                }

                // The dot count is taken from the last distinct name part after trimming at the
                // first parenthesis. Only exactly two parts trigger the appended zero; three or
                // more keep the digits as they are.
                var versionParts = trimmedParts.Distinct().LastOrDefault()!.Split('.');
                var nonDigits = new Regex("[^\\d]");
                // Strips every non-digit from each part and keeps the last non-empty result. A
                // name whose parts contain no digits leaves the version unset.
                var versionDigits = trimmedParts.Select(part => nonDigits.Replace(part, "")).Where(digits => !string.IsNullOrWhiteSpace(digits)).Distinct().LastOrDefault();
                if (versionParts.Length == 2)
                {
                    versionDigits += "0";
                }

                // Values too large for int fail to parse, and the version then stays unset while
                // the name is still filled in.
                if (int.TryParse(versionDigits, out var version))
                {
                    installer.Version = version.ToString();
                }

                installer.Name = Path.GetFileName(installerName);
            }
            catch (Exception exc)
            {
                _logger.Error("OfflineUpdate " + exc.Message);
                return installer;
            }

            return installer;
        }

        /// <summary>
        /// Copies every installer zip in the cache into ParentDir unless a file with that name is
        /// already there; existing files are never overwritten. Missing folders and IO errors skip
        /// just that file, and other failures end the loop with one logged error.
        /// </summary>
        private void CopyInstallersFromCache()
        {
            try
            {
                var installers = Directory.EnumerateFiles(_cacheDir, "*.zip", SearchOption.TopDirectoryOnly)
                    .Where(f => f.Contains(InstallerPrefix) && f.EndsWith(InstallerExtension, StringComparison.OrdinalIgnoreCase))
                    .Select(installer => Path.GetFileName(installer)).ToList();
                foreach (var installer in installers)
                {
                    try
                    {
                        if (!File.Exists(Path.Combine(ParentDir, installer)))
                        {
                            File.Copy(Path.Combine(_cacheDir, installer), Path.Combine(ParentDir, installer), false);
                        }
                    }
                    catch (DirectoryNotFoundException)
                    { }
                    catch (IOException)
                    { }
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"CopyInstallersFromCache {exc.Message}");
            }
        }

        /// <summary>
        /// Mirror of CopyInstallersFromCache in the other direction, with the same skip-on-exists
        /// and per-file error handling.
        /// </summary>
        private void CopyInstallersToCache()
        {
            try
            {
                var installers = Directory.EnumerateFiles(ParentDir, "*.zip", SearchOption.TopDirectoryOnly)
                    .Where(f => f.Contains(InstallerPrefix) && f.EndsWith(InstallerExtension, StringComparison.OrdinalIgnoreCase))
                    .Select(installer => Path.GetFileName(installer)).ToList();
                foreach (var installer in installers)
                {
                    try
                    {
                        if (!File.Exists(Path.Combine(_cacheDir, installer)))
                        {
                            File.Copy(Path.Combine(ParentDir, installer), Path.Combine(_cacheDir, installer), false);
                        }
                    }
                    catch (DirectoryNotFoundException)
                    { }
                    catch (IOException)
                    { }
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"CopyInstallersToCache {exc.Message}");
            }
        }

        /// <summary>
        /// Asks the admin server through NetworkUtils for the installer offered to this user.
        /// Returns null without a request when auto update is off for this instance or the name is
        /// empty.
        /// </summary>
        private InstallerInfo? CheckUserVersion(string userName)
        {
            if (!_active)
            {
                _logger.Info("Auto update disabled - CheckUserVersion");
                return null;
            }

            if (string.IsNullOrEmpty(userName))
            {
                _logger.Error("Active user not present!");
                return null;
            }

            return _networkUtils.FetchClientInfo(userName);
        }

        /// <summary>
        /// Order matters here. Installers are first copied between cache and ParentDir. Then the
        /// admin space is updated when new admin components are offered and updates are allowed.
        /// User space follows when any unpacking user is behind. Logging-agent settings and
        /// native-host registry entries are refreshed last. Each update path kills the extension
        /// host and forces a system restart. The result is true if either path ran.
        /// </summary>
        private bool DownloadInstallersAndUpdate(InstallerInfo latestInstaller, User user)
        {

            var updateHappened = false;
            var userSpaceUpdateRequired = true;

            // Uses _agentParameters as left by the last GetIsHostExcluded call. On the first pass
            // of a new instance that is still null, since the host check happens a few lines
            // later.
            _promtail.UpdatePromtailScheduledTasks(_agentParameters, false);

            // There was change of installer
            var newUpdaterDetected = NewAdminSpaceComponentsDetected(latestInstaller.Version);

            var mismatch = UsersVersionMismatch();

            // This request also refreshes _agentParameters, which the promtail calls further down
            // use.
            var isHostExcluded = GetIsHostExcluded(user.UserName!);

            _logger.Info($"newUpdaterDetected : {newUpdaterDetected} AutoUpdateDisabled : {AutoUpdateDisabled} " +
                         $"HostExcluded : {isHostExcluded}");

            // When user space is behind, one copy serves both cases. userSpaceUpdateRequired then
            // skips the second copy below.
            if (mismatch)
            {
                _logger.Info("There is a mismatch with userspace preparing unzip");
                // Preparing userspace for update operation
                CopyInstallers();
                userSpaceUpdateRequired = false;
            }

            if (newUpdaterDetected && !isHostExcluded && userSpaceUpdateRequired)
            {
                _logger.Info("There is only missmatch with admin space preparing unzip");
                // Preparing userspace for update operation
                CopyInstallers();
            }

            // Should update self
            if (newUpdaterDetected && !AutoUpdateDisabled && !isHostExcluded)
            {

                CopyAdminSpaceComponents(latestInstaller, newUpdaterDetected, user.UserName);

                _restart.KillExtensionHost();
                _restart.ForceSystemRestart();

                updateHappened = true;
            }

            if (mismatch)
            {
                UpdateOrInstallUserSpace();
                DeletePromtailOldVersion(_users, _pelvatorAppDataDir);
                _restart.KillExtensionHost();
                _restart.ForceSystemRestart();

                updateHappened = true;
            }

            // Runs on every pass, even when nothing was updated.
            _promtail.UpdateWindowsEventsInPromtailConf(_users, _pelvatorAppDataDir, _agentParameters);

            // Only the active user's flags gate these steps, though the promtail helpers receive
            // the full user list.
            if (user.UnpackUserSpace)
            {
                _promtail.UpdatePromtailScheduledTasks(_agentParameters, mismatch);
                _promtail.UpdateEnvVarsInPromtailConf(_users, _pelvatorAppDataDir);
                try
                {
                    _promtail.SetPromtailProxy(_users, _pelvatorAppDataDir);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Issue Set proxy for promtail {ex.Message} and stack: {ex.StackTrace}");
                }
            }

            // The registry change follows the active user's extension flag, and only when that
            // user unpacks user space; otherwise the registry is left untouched.
            if (user.EnableExtension && user.UnpackUserSpace)
            {
                RegistryUtil.AddHostsToRegistry(_logger);
            }
            else if (!user.EnableExtension && user.UnpackUserSpace)
            {
                RegistryUtil.RemoveNativeHostFromRegistry(_logger);
            }

            _logger.Info("Pelvator installed for all users");
            return updateHappened;
        }

        /// <summary>
        /// For each user's logger folder holding two or more executables, deletes the one whose
        /// name ends in the lowest dash-separated number. For example, with x-3.exe and x-10.exe,
        /// x-3.exe is removed. Names without a trailing number count as 0, and only one file is
        /// deleted per folder per call.
        /// </summary>
        private void DeletePromtailOldVersion(List<User> users, string pelvatorFolder)
        {
            foreach (var user in users)
            {
                var dirPath = user.AppDataPath + pelvatorFolder + @"\logger\";
                if (!Directory.Exists(dirPath))
                    continue;
                var files = Directory.GetFiles(dirPath, "*.exe");
                if (files.Length >= 2)
                {
                    _logger.Info("Found More Promtail files");

                    var fileToDelete = files.OrderBy(file => ExtractNumberFromFileName(file)).First();
                    try
                    {
                        File.Delete(fileToDelete);
                    }
                    catch (Exception excp)
                    {
                        _logger.Error($"Cant delete Promtail old Version file {excp}");
                    }
                }
            }
        }

        /// <summary>
        /// For example, a-b-12.exe gives 12 and a.exe gives 0, because the whole name fails to
        /// parse.
        /// </summary>
        private int ExtractNumberFromFileName(string fileName)
        {
            var parts = Path.GetFileNameWithoutExtension(fileName).Split('-');
            return parts.Length > 0 && int.TryParse(parts.Last(), out var number) ? number : 0;
        }

        /// <summary>
        /// Deletes every top-level folder in ParentDir and the cache whose path contains Pelvator_,
        /// recursively. The first failure stops the rest and is only logged.
        /// </summary>
        private void RemoveUnzippedFolders()
        {
            try
            {
                var unzippedFoldersParent = Directory.GetDirectories(ParentDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(d => d.Contains("Pelvator_"));
                // The test is on the full path, so a ParentDir or cache path that itself contains
                // Pelvator_ would match every subfolder.
                var unzippedFoldersCache = Directory.GetDirectories(_cacheDir, "*", SearchOption.TopDirectoryOnly)
                    .Where(d => d.Contains("Pelvator_"));
                foreach (var folder in unzippedFoldersParent.Concat(unzippedFoldersCache))
                {
                    if (Directory.Exists(folder))
                    {
                        var directory = new DirectoryInfo(folder);
                        directory.Delete(true);
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc.Message);
            }
        }

        /// <summary>
        /// To-cache then from-cache leaves both folders holding the union of installer names.
        /// </summary>
        private void CopyInstallers()
        {
            CopyInstallersToCache();
            CopyInstallersFromCache();
        }

        /// <summary>
        /// Prepares and runs the admin-space self update. It checks the cached zip's checksum and
        /// downloads into the cache only when the zip is absent. It then prunes both folders to the
        /// newest zip, copies the cache into ParentDir, re-extracts and stops admin components
        /// before SelfUpdate runs.
        /// </summary>
        private void CopyAdminSpaceComponents(InstallerInfo latestInstaller, bool restartRequired, string userName)
        {
            var latestversion = latestInstaller.Version;
            var versionRetry = "0";

            if (!string.IsNullOrEmpty(latestversion))
            {
                versionRetry = latestversion[Math.Max(0, latestversion.Length - 2) ..];
                latestversion = latestversion.Remove(Math.Max(0, latestversion.Length - 2));
            }

            _logger.Info($"New SW detected. Perform auto-update to version [{latestversion}], attempt {versionRetry}");
            _logger.Debug("Admin space user: " + userName);

            // Use cache folder for download where is permissions
            User cacheDownloadInfo = new User()
            {
                InstallerInfo = latestInstaller,
                UserName = userName,
                AppDataPath = _cacheDir,
            };

            // A zip failing the checksum is deleted from cache and ParentDir, so the existence
            // check below sends it to a fresh download.
            ValidateCrc(latestInstaller);

            if (!File.Exists(_cacheDir + "\\" + latestInstaller.Name))
            {
                DownloadInstaller(cacheDownloadInfo, _cacheDir);

                Files.LeaveLastInstallerFiles(_cacheDir, NumberOfInstallersToLeaveInCache, _logger, InstallerExtension);
                Files.LeaveLastInstallerFiles(ParentDir, NumberOfInstallersToLeaveInCache, _logger, InstallerExtension);

                CopyInstallersFromCache();
            }

            // false forces the existing extracted folder to be deleted and extracted again.
            UnzipInstaller(latestInstaller, false);

            User updateInfo = new User()
            {
                InstallerInfo = latestInstaller,
                UserName = userName,
                AppDataPath = ParentDir
            };

            // Always true from DownloadInstallersAndUpdate, so admin components are stopped and
            // the updater waits one minute before self update.
            if (restartRequired)
            {
                _logger.Debug("Restart required");
                StopPelvatorAdmin();
            }

            SelectMode(updateInfo, UpdateMode.SelfUpdate);
        }

        /// <summary>
        /// Extracts the named zip from ParentDir into a folder of the same name without extension.
        /// With shouldSkipReinit an existing folder is reused as is; otherwise it is deleted first.
        /// A missing zip throws from ExtractZipFile.
        /// </summary>
        private void UnzipInstaller(InstallerInfo latestInstaller, bool shouldSkipReinit)
        {
            var unzippedFoldersAtParent = Path.Combine(ParentDir, Path.GetFileNameWithoutExtension(latestInstaller.Name));
            if (Directory.Exists(unzippedFoldersAtParent))
            {
                if (shouldSkipReinit)
                {
                    return;
                }

                var directory = new DirectoryInfo(unzippedFoldersAtParent);
                directory.Delete(true);
            }

            ExtractZipFile(Path.Combine(ParentDir, latestInstaller.Name), unzippedFoldersAtParent);
            _logger.Info($"Unzip {unzippedFoldersAtParent}");
        }

        /// <summary>
        /// The file to check is named by the last segment of DownloadUrl, not by
        /// InstallerInfo.Name. On a mismatch that name is removed from the cache and ParentDir, and
        /// a failed delete is only logged.
        /// </summary>
        private void ValidateCrc(InstallerInfo latestInstaller)
        {
            if (!Files.IsChecksumEqual(_cacheDir, latestInstaller.DownloadUrl!, latestInstaller.Checksum!, out var error))
            {
                try
                {
                    string name = Path.GetFileName(latestInstaller.DownloadUrl);

                    string fileInCache = _cacheDir + name;
                    _logger.Info("Installer CRC mismatch : " + fileInCache);
                    if (File.Exists(fileInCache))
                    {
                        File.Delete(fileInCache);
                        _logger.Info("Installer : " + fileInCache + " deleted!");
                    }
                    else
                    {
                        _logger.Info("Installer CRC mismatch and not found : " + fileInCache);
                    }

                    string fileInCurrentDir = ParentDir + name;
                    if (File.Exists(fileInCurrentDir))
                    {
                        File.Delete(fileInCurrentDir);
                        _logger.Info("Installer : " + fileInCurrentDir + " deleted!");
                    }
                }
                catch (Exception exc)
                {
                    _logger.Error(exc.ToString());
                }
            }
        }

        /// <summary>
        /// First pass: each unpacking user gets a clean install when no version is recorded or it
        /// is "0", and an update otherwise. Then one external call updates user space from
        /// ParentDir, installer zips are removed from each user's install folder, and the admin
        /// task runs.
        /// </summary>
        private void UpdateOrInstallUserSpace()
        {
            foreach (var user in _users)
            {
                if (!user.UnpackUserSpace)
                {
                    continue;
                }

                var versionInstalled = VersionInstalled.Load(user.AppDataPath + _pelvatorAppDataDir);

                var installedversion = versionInstalled?.Version;
                var versionRetry = "0";

                if (!string.IsNullOrEmpty(installedversion))
                {
                    versionRetry = installedversion[Math.Max(0, installedversion.Length - 2) ..];
                    installedversion = installedversion.Remove(Math.Max(0, installedversion.Length - 2));
                }

                _logger.Info($"Version installed:  {installedversion}, attempt {versionRetry}");

                // No user space detected clean install
                if (versionInstalled == null || versionInstalled.Version.Equals("0"))
                {
                    CleanInstallUserSpace(user, true);
                }
                else
                {
                    // User space Update
                    UpdateUserSpace(user, versionInstalled, true);
                }
            }

            // The full ParentDir path is passed without a trailing separator, so a closing
            // backslash cannot escape the quote, for example "C:\a\b" instead of "C:\a\b\".
            _evdaVex.Execute($"--update-userspace --work-dir \"{Path.GetFullPath(ParentDir).TrimEnd('\\', '/')}\"");

            // Reused across users; each removal overwrites it before it is logged.
            string error = default;

            foreach (var user in _users)
            {
                if (!user.UnpackUserSpace)
                {
                    continue;
                }

                // Delete installers from the user space folder
                Files.RemoveInstallerFiles($"{user.AppDataPath}{_pelvatorAppDataDir}", out error, InstallerExtension);
                LogErrorForInstallerRemoval(error);
            }

            _logger.Info("Run Admin task");
            RunAdminTask();
        }

        private void RunAdminTask()
        {
            ScheduledTasks.RunAdminTask(_logger);
        }

        /// <summary>
        /// Skips users with updates disabled, with installer version "0" or whose recorded version
        /// equals the offered one, compared as strings. Otherwise it makes the zip available, stops
        /// all user components and then runs a component update.
        /// </summary>
        private void UpdateUserSpace(User user, VersionInstalled versionInstalled, bool restartRequired)
        {
            if (user == null)
            {
                return;
            }

            if ((user?.DisableAutoUpdate ?? true) || user.InstallerInfo?.Version == "0")
            {
                _logger.Info("Disabled update for user : " + user.UserName);
                return;
            }

            var userInstalledVersion = versionInstalled.Version;
            var userInstalledversionRetry = "0";
            if (!string.IsNullOrEmpty(userInstalledVersion))
            {
                userInstalledversionRetry = userInstalledVersion[Math.Max(0, userInstalledVersion.Length - 2) ..];
                userInstalledVersion = userInstalledVersion.Remove(Math.Max(0, userInstalledVersion.Length - 2));
            }
            _logger.Debug($"{user.UserName} version installed {userInstalledVersion}, attempt {userInstalledversionRetry}");

            if (versionInstalled.Version.Equals(user.InstallerInfo.Version))
            {
                return;
            }

            var newVersion = user.InstallerInfo.Version;
            var newVersionRetry = "0";

            if (!string.IsNullOrEmpty(newVersion))
            {
                newVersionRetry = newVersion[Math.Max(0, newVersion.Length - 2) ..];
                newVersion = newVersion.Remove(Math.Max(0, newVersion.Length - 2));
            }
            _logger.Info($"Components version mismatch. Perform update to version [{newVersion} attempt {newVersionRetry}]");

            // When the zip is missing, DownloadInstaller also extracts it; otherwise an existing
            // extracted folder is reused.
            if (!File.Exists(ParentDir + "\\" + user.InstallerInfo.Name))
            {
                _logger.Debug($"Installer {user.InstallerInfo.Name} not found in {ParentDir}, will be downloaded");
                DownloadInstaller(user, ParentDir);
            }
            else
            {
                UnzipInstaller(user.InstallerInfo, true);
            }

            // Called with true for every user, so each updated user adds a full stop and
            // one-minute wait. Two users cost at least two minutes.
            if (restartRequired)
            {
                _logger.Debug("Restart required");
                StopPelvatorUser();
            }

            SelectMode(user, UpdateMode.ComponentUpdate);
        }

        /// <summary>
        /// Reads the PID stored in the user's install folder and force-kills that process. A
        /// missing file, unreadable text or a non-numeric PID does nothing, since every exception
        /// is swallowed.
        /// </summary>
        private void KillJavaByPID(User user)
        {
            try
            {
                string pidPath = user.AppDataPath + _pelvatorAppDataDir + "\\pid.txt";
                string pid = File.ReadAllText(pidPath);
                if (int.TryParse(pid.Trim(), out var pidNumber))
                {
                    string command = "taskkill /pid " + pidNumber + " /f";
                    _logger.Debug("Kill java component (if running) pid " + pidNumber);
                    _powershell.RunCommand(command);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same steps as UpdateUserSpace but without the disable and version checks, and ending in
        /// a full install. user.InstallerInfo must be set, which PrepareUpdate does for every user.
        /// </summary>
        private void CleanInstallUserSpace(User user, bool restartRequired)
        {

            var latestversion = user.InstallerInfo!.Version;
            var versionRetry = "0";
            if (!string.IsNullOrEmpty(latestversion))
            {
                versionRetry = latestversion[Math.Max(0, latestversion.Length - 2) ..];
                latestversion = latestversion.Remove(Math.Max(0, latestversion.Length - 2));
            }

            _logger.Info($"Components not found for {user.UserName}. Perform install in version [{latestversion}], " +
                         $"attempt {versionRetry}");

            if (!File.Exists(ParentDir + "\\" + user.InstallerInfo.Name))
            {
                _logger.Debug($"Installer {user.InstallerInfo.Name} not found in {ParentDir}, will be downloaded");
                DownloadInstaller(user, ParentDir);
            }
            else
            {
                UnzipInstaller(user.InstallerInfo, true);
            }

            if (restartRequired)
            {
                _logger.Debug("Restart required");
                StopPelvatorUser();
            }

            SelectMode(user, UpdateMode.FullInstall);
        }

        /// <summary>
        /// True as soon as one unpacking user has no record, a record of "0" or an offered version
        /// above the installed one, both parsed as int with failures counting as 0. For example,
        /// installed 12300 with offered 12303 is a mismatch, while offered 12200 is not, so
        /// downgrades never trigger.
        /// </summary>
        private bool UsersVersionMismatch()
        {
            foreach (var user in _users)
            {
                if (!user.UnpackUserSpace)
                {
                    continue;
                }

                var versionInstalled = VersionInstalled.Load(user.AppDataPath + _pelvatorAppDataDir);
                int.TryParse(versionInstalled?.Version, out var installedVersion);
                int.TryParse(user?.InstallerInfo?.Version, out var updateVersion);
                if (versionInstalled == null || versionInstalled.Version.Equals("0") || updateVersion > installedVersion)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops admin-space components through EvdaVex, then waits WaitForComponentTermination
        /// minutes so processes can exit before files are replaced.
        /// </summary>
        private void StopPelvatorAdmin()
        {
            _logger.Debug("Terminate all admin space components except Updater");
            CallPelvatorStop(false);
            Thread.Sleep(TimeUtils.MinToMs(WaitForComponentTermination));
        }

        /// <summary>
        /// Stops user-space components, waits one minute, then force-kills each user's recorded
        /// process in case it is still running.
        /// </summary>
        private void StopPelvatorUser()
        {
            _logger.Debug("Terminate all user components");
            CallPelvatorStop(true);
            Thread.Sleep(TimeUtils.MinToMs(WaitForComponentTermination));
            foreach (var user in _users)
            {
                KillJavaByPID(user);
            }
        }

        /// <summary>
        /// Downloads the zip into dir unless it is already there, copies it into the cache if the
        /// cache lacks it and extracts it again from scratch. It then checks the checksum up to
        /// five times, sixty seconds apart. If all checks fail, or anything throws, the zip is
        /// removed and the whole process exits with code 1. dir must end with a separator, because
        /// file names are appended to it directly.
        /// </summary>
        private void DownloadInstaller(User user, string dir)
        {
            string error = default;

            try
            {
                Directory.CreateDirectory(dir);

                var expectedChecksum = user.InstallerInfo!.Checksum!;
                // Always take the file name from DownloadUrl.
                // In offline mode, InstallerInfo.Name is the full filename with build version — not the HTTP download filename.
                // Taking it from DownloadUrl is always correct for both online and offline paths.
                var installerFileName = Path.GetFileName(user.InstallerInfo.DownloadUrl ?? user.InstallerInfo.Name);
                // The download helper's return value is used as the file name from here on, in
                // case it differs from the URL's last segment.
                var installer = !File.Exists(dir + installerFileName)
                    ? _networkUtils.Download(dir, user.InstallerInfo.DownloadUrl!)
                    : installerFileName;

                if (!File.Exists(_cacheDir + installerFileName))
                {
                    File.Copy(Path.Combine(dir, installer), Path.Combine(_cacheDir, installer), false);
                }

                var unzippedFolder = Path.Combine(dir, Path.GetFileNameWithoutExtension(installer));
                if (Directory.Exists(unzippedFolder))
                {
                    var directory = new DirectoryInfo(unzippedFolder);
                    directory.Delete(true);
                }

                ExtractZipFile(Path.Combine(dir, installer), unzippedFolder);
                _logger.Info("Unzip " + unzippedFolder);

                if (string.IsNullOrEmpty(installer))
                {
                    return;
                }

                LogFileInfo(dir + installer);

                // Extraction has already happened at this point, so a failed check only removes
                // the zip and leaves the extracted folder behind.
                var checksumInvalid = true;
                for (var i = 0; i < 5; i++)
                {
                    if (!Files.IsChecksumEqual(dir, user.InstallerInfo.DownloadUrl!, expectedChecksum, out var checkSumError))
                    {
                        _logger.Error("Installer Checksum not valid.");
                        _logger.Debug(checkSumError);
                        Thread.Sleep(60000);
                    }
                    else
                    {
                        checksumInvalid = false;
                        break;
                    }
                }

                if (!checksumInvalid)
                {
                    return;
                }

                _logger.Error("Installer Checksum not valid after 5 minutes. Download failed!");
                Files.RemoveWithName(dir, installerFileName, out error);
                LogErrorForInstallerRemoval(error);

                Environment.Exit(1);
            }
            catch (Exception exc)
            {
                _logger.Error($"Download Installer error " + exc.Message);
                // An installer that doesn't unzip is removed, as one that fails the checksum is, so
                // the next pass downloads it again.
                Files.RemoveWithName(dir, Path.GetFileName(user.InstallerInfo?.DownloadUrl ?? user.InstallerInfo?.Name), out error);
                LogErrorForInstallerRemoval(error);
                Environment.Exit(1);
            }
        }

        private void LogFileInfo(string path)
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                return;
            }

            _logger.Debug("File path: " + path);
            _logger.Debug($"File Size in Bytes: {fileInfo.Length}");
            _logger.Debug($"Is ReadOnly: {fileInfo.IsReadOnly}");
            _logger.Debug($"Creation time: {fileInfo.CreationTime}");
            _logger.Debug($"Last access time: {fileInfo.LastAccessTime}");
            _logger.Debug($"Last write time: {fileInfo.LastWriteTime}");
        }

        private void LogErrorForInstallerRemoval(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                _logger.Error("Unable to remove installers " + error);
            }
        }

        /// <summary>
        /// Maps the mode to the matching install routine. A failed self update also sets _active to
        /// false, so later server checks in this instance return null.
        /// </summary>
        private void SelectMode(User user, UpdateMode mode)
        {
            switch (mode)
            {
                case UpdateMode.SelfUpdate:
                    if (!SelfUpdate(user))
                    {
                        _active = false;
                        _logger.Error("Updater application self update failed. Try to restore");
                        Restore();
                    }

                    break;
                case UpdateMode.ComponentUpdate:
                    _logger.Debug("Update all required components");
                    ComponentUpdate(user);

                    break;
                case UpdateMode.FullInstall:
                    _logger.Debug("Install all required components");
                    FullInstall(user);

                    break;
            }
        }

        /// <summary>
        /// True when the offered version parses higher than the running updater's version, or when
        /// any of the five admin executables fails VerifyExeVersion against the offered version.
        /// That means a missing or stale sibling executable triggers admin work even at an equal
        /// version. Unparsable versions count as 0.
        /// </summary>
        private bool NewAdminSpaceComponentsDetected(string providedAgentVersion)
        {
            int.TryParse(providedAgentVersion, out var providedInstallerVersionAsInt);
            int.TryParse(VersionProvider.Version, out var currentAgentVersionAsInt);
            var updaterExeDetected = providedInstallerVersionAsInt > currentAgentVersionAsInt;

            if (updaterExeDetected)
            {
                var version = providedAgentVersion;
                var versionRetry = "0";

                if (!string.IsNullOrEmpty(version))
                {
                    versionRetry = version[Math.Max(0, version.Length - 2) ..];
                    version = version.Remove(Math.Max(0, version.Length - 2));
                }

                _logger.Info($"Updater version mismatch " + version + " attempt " + versionRetry);
            }

            var activatorDetected = VersionInstalled.VerifyExeVersion(_logger, ParentDir + ActivatorExe, providedAgentVersion);
            var bootstrapperDetected = VersionInstalled.VerifyExeVersion(_logger, ParentDir + BootstrapperExe, providedAgentVersion);
            var monitorDetected = VersionInstalled.VerifyExeVersion(_logger, ParentDir + MonitorExe, providedAgentVersion);
            var perfguardDetected = VersionInstalled.VerifyExeVersion(_logger, ParentDir + PerfguardExe, providedAgentVersion);
            var hostDetected = VersionInstalled.VerifyExeVersion(_logger, ParentDir + HostExe, providedAgentVersion);
            return updaterExeDetected || !activatorDetected || !bootstrapperDetected || !monitorDetected || !perfguardDetected || !hostDetected;
        }

        /// <summary>
        /// Installs into the parent of the root path with a single Empty component. The result is
        /// true only when PerformUpdate returns 0, and no installed version is recorded because
        /// versionPath is empty.
        /// </summary>
        private bool SelfUpdate(User user)
        {
            var components = new List<ComponentType>
            {
                ComponentType.Empty
            };
            var configuration = BuildInstallerConfigurationParam(UpdateModeArg, components, Directory.GetParent(Paths.GetRootPath()).ToString());
            var configurationParam = new UpdaterConfiguration(user.InstallerInfo?.Name,
                UpdateMode.SelfUpdate, configuration);
            var exitCode = PerformUpdate(user, configurationParam, "");

            return exitCode == 0;
        }

        /// <summary>
        /// Same component set as FullInstall; the mode differs, and PerformUpdate passes it to
        /// VersionInstalled.Store.
        /// </summary>
        private void ComponentUpdate(User user)
        {
            var components = new List<ComponentType>
            {
                ComponentType.Processor,
                ComponentType.Recorder,
                ComponentType.Supervisor
            };
            var configuration = BuildInstallerConfigurationParam(InstallModeArg, components, user.AppDataPath + _pelvatorAppDataDir);
            var configurationParam = new UpdaterConfiguration(user.InstallerInfo?.Name,
                UpdateMode.ComponentUpdate, configuration);
            PerformUpdate(user, configurationParam, user.AppDataPath + _pelvatorAppDataDir);
        }

        private void FullInstall(User user)
        {
            var components = new List<ComponentType>
            {
                ComponentType.Processor,
                ComponentType.Recorder,
                ComponentType.Supervisor
            };
            var configuration = BuildInstallerConfigurationParam(InstallModeArg, components, user.AppDataPath + _pelvatorAppDataDir);
            var configurationParam = new UpdaterConfiguration(user.InstallerInfo?.Name,
                UpdateMode.FullInstall, configuration);
            PerformUpdate(user, configurationParam, user.AppDataPath + _pelvatorAppDataDir);
        }

        /// <summary>
        /// The checks in ValidateUrlsAndPath only log, so an invalid URL or empty path still builds
        /// a configuration. The quote-escaped serialization is used only for the debug log; the
        /// object itself is returned.
        /// </summary>
        private InstallerConfiguration BuildInstallerConfigurationParam(string installationType,
            List<ComponentType> components, string path)
        {
            ValidateUrlsAndPath(path);
            var configuration = new InstallerConfiguration
            {
                Path = path,
                ServerUrl = _serverUrl,
                AdminUrl = _adminUrl,
                BaseUrl = _baseUrl,
                Storage = _storage,
                InstallationType = installationType,
                Components = components
            };
            var serializedConfiguration = JsonConvert.SerializeObject(configuration);
            serializedConfiguration = serializedConfiguration.Replace("\"", "\\\"");
            _logger.Debug("Serialized configuration " + serializedConfiguration);
            return configuration;
        }

        private void ValidateUrlsAndPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                _logger.Error("Error parsing installation path");
            }

            if (string.IsNullOrEmpty(_storage))
            {
                _logger.Error("Error parsing storage path");
            }

            if (!ValidateUri(_serverUrl))
            {
                _logger.Error("Error parsing ServerUrl: " + _serverUrl);
            }

            if (!ValidateUri(_adminUrl))
            {
                _logger.Error("Error parsing adminUrl: " + _adminUrl);
            }

            if (!ValidateUri(_baseUrl))
            {
                _logger.Error("Error parsing BaseUrl: " + _baseUrl);
            }
        }

        private bool ValidateUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var validatedUri) &&
                   (validatedUri.Scheme == Uri.UriSchemeHttp || validatedUri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Both stops go through EvdaVex with a flag selecting user or admin space; any exception
        /// is logged and not passed on.
        /// </summary>
        private void CallPelvatorStop(bool userSpaceStop)
        {
            try
            {
                string arguments = string.Empty;
                if (userSpaceStop)
                {
                    _logger.Info("pelvator stop-user space");
                    arguments = "--updater-stop-user";
                }
                else
                {
                    _logger.Info("pelvator stop-admin space");
                    arguments = "--updater-stop";
                }
                _evdaVex.Execute(arguments);
            }
            catch (Exception exception)
            {
                _logger.Error($"StopPelvatorApplications : {exception}");
            }
        }

        private void CallPelvatorStart()
        {
            _logger.Info("StartPelvatorApplications");
            try
            {
                _logger.Info("pelvator start");
                    _evdaVex.Execute("--pelvator-start");
            }
            catch (Exception exception)
            {
                _logger.Error($"StartPelvatorApplications : {exception}");
            }
        }

        private void Restore()
        {
        }

        /// <summary>
        /// Returns -4 for a null configuration, a failed Prepare or Update, or any exception, and 0
        /// otherwise. With an empty versionPath (self update) it returns straight after the update.
        /// Otherwise it checks the processor and three user executables against the installer
        /// version. Only if all match does it store that version and delete old config files; a
        /// mismatch is logged but still returns 0.
        /// </summary>
        private int PerformUpdate(User user, UpdaterConfiguration? configuration, string versionPath)
        {
            var newVersion = VersionProvider.Version;
            var newVersionRetry = "0";

            if (!string.IsNullOrEmpty(newVersion))
            {
                newVersionRetry = newVersion[Math.Max(0, newVersion.Length - 2) ..];
                newVersion = newVersion.Remove(Math.Max(0, newVersion.Length - 2));
            }
            _logger.Info("NorbeVo version " + newVersion + " attempt " + newVersionRetry);
            _logger.Info("NorbeVo:\n" +
                $"Mode = {configuration?.GetUpdateMode()}\n" +
                $"Components = {configuration?.GetConfiguration()}\n" +
                $"Installer = {configuration?.GetInstallerName()}");

            if (configuration == null)
            {
                _logger.Error("Configuration empty");
                return -4;
            }

            var mode = configuration.GetUpdateMode();
            var exitCode = 0;
            try
            {
                // Also writes the silent install configuration, which must exist before the update
                // classes below run.
                var serializedConfiguration = CreateConfigurationAndInstallers(configuration, out var components);

                UpdateBase update = null;
                switch (mode)
                {
                    case UpdateMode.SelfUpdate:
                        _logger.Debug("Self update mode " + serializedConfiguration);
                        update = new SelfUpdate(_logger, configuration.GetInstallerName()!, ParentDir, _cacheDir);

                        break;
                    case UpdateMode.ComponentUpdate:
                        _logger.Debug("Component update mode:[configuration=" + serializedConfiguration + "]");
                        // CreateConfigurationAndInstallers always assigns a list, so components is
                        // never null here. Both user-space modes use the same ComponentUpdate
                        // class.
                        if (components != null)
                        {
                            update = new ComponentUpdate(_logger, user.AppDataPath + _pelvatorAppDataDir,
                                configuration.GetInstallerName()!, ParentDir);
                        }
                        break;
                    case UpdateMode.FullInstall:
                        _logger.Debug("Full install mode:[configuration=" + serializedConfiguration + "]");
                        if (components != null)
                        {
                            update = new ComponentUpdate(_logger, user.AppDataPath + _pelvatorAppDataDir,
                                configuration.GetInstallerName()!, ParentDir);
                        }
                        break;
                    default: throw
                        new ArgumentOutOfRangeException();
                }

                // Update is skipped when Prepare fails. A null update counts as success.
                if (update != null && (!update.Prepare() || !update.Update()))
                {
                    exitCode = -4;
                }

                if (exitCode == -4 ||
                    String.IsNullOrEmpty(versionPath))
                {
                    return exitCode;
                }

                var versionInstalled = new VersionInstalled();
                _userAppDataPath = user.AppDataPath + _pelvatorAppDataDir;

                _logger.Info("Verify HL version");
                if (
                    versionInstalled.VerifyProcessorVersion(_userAppDataPath, int.Parse(user.InstallerInfo.Version)) &&
                    VersionInstalled.VerifyExeVersion(_logger, _userAppDataPath + RecorderZenveRaExe, user.InstallerInfo.Version) &&
                    VersionInstalled.VerifyExeVersion(_logger, _userAppDataPath + SupervisorPelvatorExe, user.InstallerInfo.Version) &&
                    VersionInstalled.VerifyExeVersion(_logger, _userAppDataPath + PrivaRiaExe, user.InstallerInfo.Version))
                {
                    _logger.Info("Version correct after update");
                    versionInstalled.Version = user.InstallerInfo.Version;
                    // The flag is true only for component updates, so full installs store with
                    // false.
                    versionInstalled.Store(versionPath, mode.Equals(UpdateMode.ComponentUpdate));

                    deleteOldConfigFiles(_userAppDataPath);
                }
                else
                {
                    _logger.Error("Version mismatch after update!");
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Exception: " + exception.StackTrace);
                return -4;
            }

            return exitCode;
        }

        /// <summary>
        /// Removes patterns.json and offline_configuration.json from the install folder after a
        /// verified update. Each file is handled on its own, and a failed delete is only logged.
        /// </summary>
        private void deleteOldConfigFiles(string path)
        {
            List<string> files = new List<string>();
            files.Add("patterns.json");
            files.Add("offline_configuration.json");
            foreach (var file in files)
            {
                // Delete
                try
                {
                    string filePath = path + "\\" + file;
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        _logger.Debug($"File: {filePath} deleted successfully.");
                    }
                    else
                    {
                        _logger.Debug($"File: {filePath} not found.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Exception when deleting {file}: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Returns the server's parameters only on HTTP 200 with a body, and null for any other
        /// status. The response is handed to ConfigurationProvider before the status check, even
        /// when it is null. If the call throws, the configuration stored earlier for that user is
        /// returned instead.
        /// </summary>
        private GenericConfiguration? GetParameters(String userName)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { HostName, Environment.MachineName },
                    { UserName, userName },
                    { AgentVersion, GetAgentVersion() }
                };

                HttpStatusCode statusCode = RestCaller.Call(_parametersEndpoint  + userName, out GenericConfiguration? value, parameters, null);
                TalvaNor.Configuration.ConfigurationProvider.UpdateConfiguration(userName, value);
                if (HttpStatusCode.OK.Equals(statusCode) && value != null)
                {
                    return value;
                }
            }
            catch (Exception)
            {
                _logger.Error("Cannot determine if auto update disabled Check if Offline config exist");
                return TalvaNor.Configuration.ConfigurationProvider.GetConfig(userName);
            }

            return null;
        }

        /// <summary>
        /// The same parameters request as GetParameters, which also caches the result in
        /// _agentParameters on HTTP 200. The host is excluded when the lowercase machine name
        /// contains any non-empty entry of the semicolon list. For example, lab;dev- excludes
        /// dev-pc01. A non-OK status leaves _agentParameters unchanged and returns false.
        /// </summary>
        private bool GetIsHostExcluded(String userName)
        {
            try
            {
                var currentHostname = Environment.MachineName.ToLower();
                var parameters = new Dictionary<string, string>
                {
                    { HostName, Environment.MachineName },
                    { UserName, userName },
                    { AgentVersion, GetAgentVersion() }
                };
                HttpStatusCode statusCode =
                    RestCaller.Call(_parametersEndpoint + userName, out GenericConfiguration? value, parameters, null);
                if (HttpStatusCode.OK.Equals(statusCode) && value != null)
                {
                    _agentParameters = value;
                    var hostsToExlude = value.HostsToExcludeFromUpdate;
                    if (string.IsNullOrEmpty(hostsToExlude))
                    {
                        return false;
                    }

                    if (hostsToExlude.Split(';').Any(host => !string.IsNullOrEmpty(host) && currentHostname.Contains(host.ToLower())))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot determine if auto update disabled. " + ex.Message);
                _agentParameters = null;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Turns the configuration's component types into Component objects, logs the configuration
        /// and stores the silent install configuration built from it. The Installer instance is
        /// discarded, so only its constructor's work takes effect. The serialized configuration is
        /// returned for logging.
        /// </summary>
        private string? CreateConfigurationAndInstallers(UpdaterConfiguration configuration, out List<Component>? components)
        {
            string? installerName = configuration.GetInstallerName();

            var instConfiguration = configuration.GetConfiguration();
            string serializedConfiguration = JsonConvert.SerializeObject(instConfiguration);
            _logger.Debug("Report to supervisor: " + serializedConfiguration);

            components = instConfiguration.Components
                .Select(componentType => Component.Of(componentType))
                .ToList();

            ValidateUrlsAndPath(instConfiguration.Path!);

            SilentInstallConfigurationBuilder
                .Construct(instConfiguration)
                .Store();

            _ = new NorbeVo.Installer.Installer(installerName, _logger);

            return serializedConfiguration;
        }

        /// <summary>
        /// Extracts only file entries, creating their folders and overwriting existing files.
        /// Entries that resolve outside outFolder are skipped; for example, ../x would land beside
        /// the folder. Exceptions are rethrown unchanged.
        /// </summary>
        private static void ExtractZipFile(string archiveFilenameIn, string outFolder)
        {
            ZipFile zf = null;
            try
            {
                var fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);
                var outFolderFull = Path.GetFullPath(outFolder);
                // Without the trailing separator, a sibling such as C:\out2\a would pass a prefix
                // test against C:\out.
                if (!outFolderFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    outFolderFull += Path.DirectorySeparatorChar;
                }

                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        continue; // Ignore directories
                    }

                    var entryFileName = zipEntry.Name;
                    string fullZipToPath = Path.GetFullPath(Path.Combine(outFolder, entryFileName));
                    if (!fullZipToPath.StartsWith(outFolderFull, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // Ignore entries outside the output folder
                    }

                    var buffer = new byte[4096]; // 4K is optimum
                    var zipStream = zf.GetInputStream(zipEntry);

                    string? directoryName = Path.GetDirectoryName(fullZipToPath);

                    if (directoryName!.Length > 0)
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (zf != null)
                {
                    // Makes Close also close the file stream opened above, which has no using
                    // block of its own.
                    zf.IsStreamOwner = true;
                    zf.Close();
                }
            }
        }

        private string GetAgentVersion()
        {
            string fullversion;
            string version;

            try
            {
                fullversion = Assembly.GetExecutingAssembly().GetName().Version!.ToString();
                version = fullversion.Remove(fullversion.LastIndexOf('.'));
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to GetAgentVersion " + exc.Message);
                return "";
            }

            return version;
        }
    }
}
