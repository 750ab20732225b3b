/*
 * Keeps the list of users with an active terminal session that the updater may install for. Each
 * call to GetUserPathsToInstall rebuilds the list in place, so references taken earlier through
 * Users see the new contents.
 */
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;
using GarleVik.Users;
using GarleVik.Utils;

namespace NorbeVo.Users;

public class UsersMonitor
{
  private readonly ILogger _logger;
  private List<User> _users;

  private const string ChromeRegistryKey = "\\Software\\Google\\chrome\\NativeMessagingHosts\\ai.pelvator.agent";
  private const string EdgeRegistryKey = "\\Software\\Microsoft\\Edge\\NativeMessagingHosts\\ai.pelvator.agent";

  public List<User> Users => _users;
  private readonly string psData = @"..\bin\GetScheduledTasks.ps1";
  private readonly string taskName = "*Pelvator*";

  private readonly TerminalSessionUserMonitor _terminalSessionUserMonitor;

  public UsersMonitor(ILogger logger)
  {
    _logger = logger;
    // The instance is discarded; the later lookups call UserUtils statically.
    new UserUtils(_logger);
    _users = new List<User>();
   
    _terminalSessionUserMonitor = new TerminalSessionUserMonitor(logger);
  }

  public void GetUserPathsToInstall()
  {
    _users.Clear();

    // Distinct drops a login seen in more than one session, so each user appears once.
    var activeUsers = _terminalSessionUserMonitor
      .GetActiveSessionUsers()
      .Distinct()
      .ToList();

    _logger.Info($"Active users count : {activeUsers.Count}");

    activeUsers.ForEach(name => _logger.Debug($"Found active user : {name}"));

    foreach (string? loginWithDomain in activeUsers) {
      string? userName = UserUtils.GetLogin(loginWithDomain);
      var userSid = UserUtils.GetUserSIDDomain(loginWithDomain);
      string? appDataPath = UserUtils.GetAppDataDirPath(loginWithDomain); 
      // Users without an existing AppData directory are logged and skipped, not added.
      if (string.IsNullOrEmpty(appDataPath) || !Directory.Exists(appDataPath))
      {
        _logger.Info($"AppData not found for {appDataPath}! {loginWithDomain} will not be updated");
        continue;
      }
      // A null login becomes an empty user name.
      string name = userName ?? "";
      var user = new User
      {
        UserName = name,
        UserNameWithDomain = loginWithDomain,
        AppDataPath = appDataPath,
        Sid = userSid 
      };

      _users.Add(user);
    }
  }
}
