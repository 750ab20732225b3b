/*
 * Base class for application handlers, which subclasses implement through a configuration check
 * and a restore step. It also builds the list of folders those handlers scan. The users folder is
 * taken once per process as the parent of the current profile folder. With simplified search on
 * and a non-empty user list, the scan list holds the shared Start Menu, the common desktop and
 * three folders per user; otherwise it holds only the users folder.
 */
namespace ElneNor.Apps
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ElneNor.Configuration;
	using GarleVik.Log;
	using System.IO;

	public abstract class BaseApplication
	{
		private static string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		/// <summary>
		/// Parent of the profile folder, so C:\Users\x gives C:\Users; it is null when the profile
		/// folder has no parent.
		/// </summary>
		private static string usersFolderPath = Directory.GetParent(BaseApplication.userProfilePath)?.FullName;
		protected readonly List<string> _currentUsers;
		protected readonly ILogger _logger;
		protected readonly string UsersPath = BaseApplication.usersFolderPath;

		protected BaseApplication(ILogger logger, List<string> currentUsers)
		{
			this._logger = logger;
			this._currentUsers = currentUsers;
		}

		public abstract void Check(Configuration config);

		public abstract void Restore();

		protected List<string> GetPathsToScan(bool simplifiedSearch)
		{
			List<string> paths = new List<string>();
			// Full search, or no known users, falls back to scanning the whole users folder as one
			// root.
			if (!simplifiedSearch || !this._currentUsers.Any())
			{
				paths.Clear();
				paths.Add(this.UsersPath);
				return paths;
			}

			paths.Add(this.UsersPath + @"\All Users\Microsoft\Windows\Start Menu");
			paths.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

			foreach (string user in this._currentUsers)
			{
				try
				{
					// Null or empty names are skipped, since they would give paths directly under
					// the users folder.
					if (!string.IsNullOrEmpty(user))
					{
						paths.Add(this.UsersPath + @"\" + user + @"\AppData\Local\Google");
						paths.Add(this.UsersPath + @"\" + user + @"\AppData\Roaming\Microsoft\Internet Explorer\Quick Launch\User Pinned");
						paths.Add(this.UsersPath + @"\" + user + @"\Desktop");
					}
				}
				catch (Exception e)
				{
					this._logger.Error(e.Message);
					// On failure the list is reset to the users folder alone; later users in the
					// loop still add their own folders after it.
					paths.Clear();
					paths.Add(this.UsersPath);
				}
			}
			foreach (string p in paths)
			{
				this._logger.Info(p + " will be scanned");
			}
			return paths;
		}
	}
}
