/*
 * Looks for one known add-on in Chrome, Edge and Firefox profiles and posts a JSON status when it
 * changes. SendStatus calls GetStatus, which walks users in order and returns the first user with
 * at least one match. Each browser check yields at most one hit. Chrome and Edge share
 * ScanBrowserExtensions, which walks each profile's Extensions\id\version\manifest.json. Firefox
 * reads the addons array in each profile's extensions.json. The last successfully sent JSON is
 * kept between calls to suppress repeats.
 */
namespace ElneNor.Extensions
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using ElneNor.Communication;
	using GarleVik.Log;
	using GarleVik.Utils;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	public class ExtensionVersionProvider
	{
		/// <summary>
		/// The folder that holds the user profiles (C:\Users), the same one every other part uses.
		/// </summary>
		private static string usersFolderPath => PathUtil.GetVolumenDriveForUsersCatalog();
		private readonly StatusReporter _statusReporter;
		/// <summary>
		/// Serialized status is never empty, so the first found status always differs from this and
		/// is posted.
		/// </summary>
		private string lastSentStatus = string.Empty;

		private readonly ILogger _logger;

		public ExtensionVersionProvider(StatusReporter statusReporter, ILogger logger)
		{
			this._statusReporter = statusReporter;
			this._logger = logger;
		}

		/// <summary>
		/// Posts only when the serialized status differs from the last one sent; a failed post
		/// does not count as sent, so it is posted again on the next call.
		/// </summary>
		public void SendStatus(List<string> users)
		{
			try
			{
				Status status = this.GetStatus(users);
				// Nothing is posted and lastSentStatus is left alone, so a later status is still
				// compared with the last one actually sent.
				if (status == null)
				{
					return;
				}

				string json = JsonConvert.SerializeObject(status);

				// Property order comes from the classes, so the same user and versions give
				// identical JSON and no post; a version change from 1.0 to 1.1 gives new JSON and
				// a post.
				if (json != this.lastSentStatus)
				{
					this._logger.Info("Send status status=" + json + "]");
					if (this._statusReporter.SendStatus(json, this._logger))
					{
						this.lastSentStatus = json;
					}
				}
			}
			catch (Exception ex)
			{
				// Reached mainly when users is null, since GetStatus throws on the foreach before
				// its per-user try.
				this._logger.Error("Status error: " + ex.Message);
			}
		}

		private Status GetStatus(List<string> users)
		{
			// Only the first user with a hit is reported; later users are not scanned once one
			// matches.
			foreach (string user in users)
			{
				// An exception from any one browser scan, such as a denied folder listing,
				// discards that user's other browser results too and moves to the next user.
				try
				{
					Status status = new Status { UserName = user, Extensions = new List<Extension>() };

					Extension chromeExtension = this.CheckChromeExtensions(user);
					Extension edgeExtension = this.CheckEdgeExtensions(user);
					Extension firefoxExtension = this.CheckFirefoxExtensions(user);

					if (chromeExtension != null)
					{
						status.Extensions.Add(chromeExtension);
					}

					if (edgeExtension != null)
					{
						status.Extensions.Add(edgeExtension);
					}

					if (firefoxExtension != null)
					{
						status.Extensions.Add(firefoxExtension);
					}

					// A user with no matches is skipped rather than reported with an empty list.
					if (status.Extensions.Count > 0)
					{
						return status;
					}
				}
				catch (Exception ex)
				{
					this._logger.Error("Status error: " + ex.Message);
				}
			}

			return null;
		}

		private Extension CheckChromeExtensions(string user)
		{
			this._logger.Debug("Checking Chrome extensions...");

			string chromeUserDataPath = usersFolderPath + "\\" + user + "\\AppData\\Local\\Google\\Chrome\\User Data";
			this._logger.Debug("Search : " + chromeUserDataPath);

			return this.ScanBrowserExtensions(chromeUserDataPath, "mfjhecbpfpgaamljbngeepkpalfddabc", "chrome");
		}

		private Extension CheckEdgeExtensions(string user)
		{
			this._logger.Debug("Checking Edge extensions...");

			string edgeUserDataPath = usersFolderPath + "\\" + user + "\\AppData\\Local\\Microsoft\\Edge\\User Data";
			this._logger.Debug("Search : " + edgeUserDataPath);

			return this.ScanBrowserExtensions(edgeUserDataPath, "manadnkdekhhfjhdkgmhnpeknbanccgn", "edge");
		}

		private Extension CheckFirefoxExtensions(string user)
		{
			this._logger.Debug("Checking Firefox extensions...");

			string firefoxProfilesPath = usersFolderPath + "\\" + user + "\\AppData\\Roaming\\Mozilla\\Firefox\\Profiles";
			this._logger.Debug("Search : " + firefoxProfilesPath);

			// A missing Firefox folder is logged as an error, while a missing Chrome or Edge
			// folder is only logged at debug level.
			if (!Directory.Exists(firefoxProfilesPath))
			{
				this._logger.Error("Firefox Profiles folder not found.");
				return null;
			}

			// Profiles are tried in folder-listing order, and the first profile holding the add-on
			// decides the version.
			foreach (string profileFolder in Directory.GetDirectories(firefoxProfilesPath))
			{
				string extensionsPath = Path.Combine(profileFolder, "extensions.json");
				if (File.Exists(extensionsPath))
				{
					try
					{
						JObject extensionsJson = JObject.Parse(File.ReadAllText(extensionsPath));
						this._logger.Debug("Profile: " + Path.GetFileName(profileFolder));

						// A file without an addons array makes this foreach throw; the catch logs
						// it and the next profile is tried.
						foreach (JToken extension in extensionsJson["addons"])
						{
							string id = extension["id"]?.ToString() ?? "Unknown";
							string version = extension["version"]?.ToString() ?? "Unknown";

							// Ordinal, case-sensitive match, so an addon whose id is missing, and
							// so reads Unknown, never matches.
							if (id.Equals("pelvator@pelvator.ai"))
							{
								Extension extensionInfo = new Extension();
								extensionInfo.Browser = "firefox";
								extensionInfo.ExtensionId = id;
								extensionInfo.Version = version;

								this._logger.Debug("Profile: " + Path.GetFileName(profileFolder));
								this._logger.Debug("Extension ID: " + id);
								this._logger.Debug("Version: " + version);
								this._logger.Debug("-----------------------------");
								return extensionInfo;
							}
						}
					}
					catch (Exception ex)
					{
						this._logger.Error($"Error reading extensions for Firefox profile {profileFolder}: {ex.Message}");
					}
				}
			}

			return null;
		}

		private Extension ScanBrowserExtensions(string userDataPath, string id, string browser)
		{
			if (!Directory.Exists(userDataPath))
			{
				this._logger.Debug("User Data folder not found.");
				return null;
			}

			// Every subfolder is treated as a profile; those without an Extensions folder are
			// simply skipped.
			foreach (string profileFolder in Directory.GetDirectories(userDataPath, "*"))
			{
				string extensionsPath = Path.Combine(profileFolder, "Extensions");
				if (Directory.Exists(extensionsPath))
				{
					foreach (string extensionFolder in Directory.GetDirectories(extensionsPath))
					{
						// With several version folders installed, the first one in listing order
						// whose manifest parses gives the version.
						foreach (string versionFolder in Directory.GetDirectories(extensionFolder))
						{
							string manifestPath = Path.Combine(versionFolder, "manifest.json");
							if (File.Exists(manifestPath))
							{
								try
								{
									JObject manifest = JObject.Parse(File.ReadAllText(manifestPath));
									// The id comes from the folder name, not the manifest, and
									// each manifest is parsed before the check. An unreadable
									// manifest of an unrelated extension therefore only logs an
									// error.
									string extensionId = Path.GetFileName(extensionFolder);

									if (extensionId.Equals(id))
									{
										string version = manifest["version"]?.ToString() ?? "Unknown";
										Extension extension = new Extension();
										extension.Browser = browser;
										extension.ExtensionId = extensionId;
										extension.Version = version;

										this._logger.Debug("Profile: " + Path.GetFileName(profileFolder));
										this._logger.Debug("Extension ID: " + extensionId);
										this._logger.Debug("Version: " + version);
										this._logger.Debug("-----------------------------");

										return extension;
									}
								}
								catch (Exception ex)
								{
									// A failed parse of the matching folder's manifest moves on to
									// its next version folder.
									this._logger.Error($"Error reading manifest for {extensionFolder}: {ex.Message}");
								}
							}
						}
					}
				}
			}

			return null;
		}
	}
}
