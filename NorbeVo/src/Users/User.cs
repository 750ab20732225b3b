/*
 * Holds one active user's identity and AppData path as UsersMonitor collects them; InstallerInfo
 * has no initializer, so it is null until assigned.
 */
using NorbeVo.Update;

namespace NorbeVo.Users;

public class User
{
  public string? UserName { get; set; }
  public string? UserNameWithDomain { get; set; }
  public string? AppDataPath { get; set; }
  public InstallerInfo InstallerInfo { get; set; }
  public string? Sid { get; set; } = null;
  public bool UnpackUserSpace { get; set; }
  public bool EnableExtension { get; set; }
  public bool DisableAutoUpdate { get; set; }
}
