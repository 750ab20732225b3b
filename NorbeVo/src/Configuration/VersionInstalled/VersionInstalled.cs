/*
 * Records which version was installed and checks installed binaries against expected versions.
 * Store writes the version as JSON into a directory along with marker files, and Load reads it
 * back. VerifyProcessorVersion turns a manifest build number into an integer for comparison, while
 * VerifyExeVersion compares an executable's product version as a dot-free string.
 */
using GarleVik.Log;
using Newtonsoft.Json;

namespace NorbeVo.Configuration.VersionInstalled;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

public class VersionInstalled
{
	[JsonProperty("version")]
	public string? Version { get; set; }

	/// <summary>
	/// Each name begins with a backslash and is appended directly to the directory argument, so
	/// that argument should have no trailing separator.
	/// </summary>
	private const string FileName = @"\version_installed.json";
	private const string AgentUpdatedFile = @"\agentUpdated";
	private const string AgentUpdatedDateFile = @"\agentUpdatedDate";
	private const string ProcessorPelvatorApplication = "\\processor\\pelvator-processor";
	
	public void Store(string path, bool sendNotification)
	{
		Directory.CreateDirectory(path);
		string json = JsonConvert.SerializeObject(this);
		File.WriteAllText(path + FileName, json);

		if (sendNotification)
		{
			using (File.Create(path + AgentUpdatedFile)){}
		}
		
		// The date file is written on every call, with or without notification, and holds the
		// current local time as year.month.day hour:minute.
		using (File.Create(path + AgentUpdatedDateFile)){}

		File.WriteAllText(path + AgentUpdatedDateFile, DateTime.Now.ToString("yyyy.MM.dd HH:mm"));
	}

	public static VersionInstalled? Load(string path)
	{
		string fullpath = path + FileName;

		if (!File.Exists(fullpath))
		{
			return null;
		}

		string json = File.ReadAllText(fullpath);
		return JsonConvert.DeserializeObject<VersionInstalled>(json);
	}

	public bool VerifyProcessorVersion(string zenveRaPath, int version)
	{
		var procVersionParsed = 0;
		if (!ParseBuildNumberFromManifest(ref procVersionParsed, zenveRaPath))
		{
			return false;
		}

		return procVersionParsed.Equals(version);
	}
	
	/// <summary>
	/// Returns true with the value left at 0 when no manifest or no Build-Number line exists.
	/// Otherwise the text after the last colon is padded to two digits per part: 1.2.3 gives
	/// 010203, which parses to 10203, 1.2 gives 010200, and a single part 7 gets four zeros, giving
	/// 70000.
	/// </summary>
	private static bool ParseBuildNumberFromManifest(ref Int32 procVersionParsed, string zenveRaPath)
	{
		var manifestFilePath = Directory.GetFiles(zenveRaPath + ProcessorPelvatorApplication, "MANIFEST.MF",
			SearchOption.AllDirectories).FirstOrDefault(); 
		
		if (!string.IsNullOrEmpty(manifestFilePath))
		{
			var buildNumberLine = File.ReadAllLines(manifestFilePath ?? string.Empty).SingleOrDefault(l => l.StartsWith("Build-Number")) ?? string.Empty;

			if (!string.IsNullOrEmpty(buildNumberLine))
			{
				var ver =  buildNumberLine.Split(':').Last();
				if (ver.Split('.').Length > 1)
				{
					var major = ver.Split('.')[0];
					var minor = ver.Split('.')[1];
					var build = ver.Split('.').ElementAtOrDefault(2);

					minor ??= "00";
					build ??= "00";
					major = major.Length == 1 ? "0" + major : major;
					minor = minor.Length == 1 ? "0" + minor : minor;
					build = build.Length == 1 ? "0" + build : build;

					ver = major + minor + build;
				}
				else
				{
					ver += "0000";
				}
				
				if (!Int32.TryParse(ver, out procVersionParsed))
					return false;
			}
		}

		return true;
	}

	public static bool VerifyExeVersion(ILogger logger, string exePath, string version)
	{
		try
		{
			string? exeVersion =  FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
			exeVersion = RemoveDotsFromVersionInfo(exeVersion);
			
			if (!exeVersion.Contains(version))
			{
				logger.Info($"{exePath} version mismatch, parsed: {exeVersion}, provided {version}");
			}

			return exeVersion.Contains(version);
		}
		catch (Exception e)
		{
			logger.Error(e.Message);
			return false;
		}
	}

	private static string RemoveDotsFromVersionInfo(string fileVersion)
	{
		return fileVersion.Replace(".", "");
	}
}
