/*
 * Talks to the admin server for the agent. Endpoints are built once from the admin base URL,
 * per-user requests go through RestCaller.Call with host name, user name and agent version, and
 * installer files are fetched with WebClient. Each public method logs a failure and returns null
 * instead of throwing, so callers check for null.
 */
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace NorbeVo.Update
{
  public class NetworkUtils
  {
    private const String HostName = "host-name";
    private const String UserName = "user-name";
    private const String AgentVersion = "agent-version";

    private String _installersEndpoint;
    private String _promtailSettingsEndpoint;
    private readonly ILogger _logger;

    public NetworkUtils(String admin, ILogger logger, UpdateConfiguration updateConfiguration)
    {
      _logger = logger;
      // Example: admin "A" gives "A/api/agent/installers", to which FetchClientInfo appends "/"
      // and the user name.
      _installersEndpoint = admin + "/api/agent/installers";
      _promtailSettingsEndpoint = admin + "/api/agent/promtail-settings";
    }

    public String? Download(String dest, String url)
    {
      String? fileName = null;

      try
      {
        using (WebClient client = new WebClient())
        {
          // Returns only the file name, not the full path; null on failure.
          fileName = Path.GetFileName(url);
          // Plain concatenation, so dest has to end with a directory separator: "C:\tmp\" and
          // ".../agent.exe" give "C:\tmp\agent.exe".
          var destination = dest + fileName;
          
          _logger.Info($"Download [URL={url}, Dest={destination}]");

          client.DownloadFile(url, destination);
        }
      }
      catch (Exception e)
      {
        _logger.Error("Unable to download from remote: " + e.Message);
        fileName = null;
      }
      return fileName;
    }
    
    public InstallerInfo? FetchClientInfo(String userName)
    {
      var installerEndpoint = _installersEndpoint + "/" + userName;
      return CreateAndSendRequest(installerEndpoint, userName);
    }

    
    public PromtailSettings? FetchPromtailSettings(String userName, String hashCode)
    {
      var promtailSettingEndpoint = _promtailSettingsEndpoint + "/" + userName;
      if (!string.IsNullOrEmpty(hashCode))
      {
        // hashCode is appended as is, without URL encoding, and only when it is non-empty.
        promtailSettingEndpoint += "?hashCode=" + hashCode;
      }
      return CreateAndSendSettingsRequest(promtailSettingEndpoint, userName);
    }
   
    private InstallerInfo? CreateAndSendRequest(String endpoint, String userName)
    {
      try
      {
        var args = new Dictionary<string, string>{
          {HostName, Environment.MachineName},
          {UserName, userName},
          { AgentVersion, GetAgentVersion()}
        };

        _logger.Debug("Check SW version " + endpoint);

        // A non-OK status returns null; a null body or Version with an OK status throws on the
        // lines below and is caught, which also gives null.
        HttpStatusCode httpStatusCode = RestCaller.Call(endpoint, out InstallerInfo? installer, args);
        _logger.Debug("Response code : " + httpStatusCode);

        if (!HttpStatusCode.OK.Equals(httpStatusCode))
        {
          return null;
        }

        // Name is overwritten with the last segment of DownloadUrl.
        installer.Name = Path.GetFileName(installer.DownloadUrl)!;
       
        // Dots are removed and a one-part version gets a trailing 0: "1.2.3" becomes "123", and
        // "5" becomes "50".
        string[] splitedVersion = installer.Version.Split('.');
        installer.Version = installer.Version.Replace(".","");
        if (splitedVersion.Length==1)
        {
          installer.Version += "0";
        }

        var version = installer.Version;
        var attemptNumberStr = "0";
        if (!string.IsNullOrEmpty(version))
        {
          // The last two digits are split off only for the debug line; the returned installer
          // keeps the full string. Example: "123" logs version "1" and attempt "23".
          attemptNumberStr = version.Substring(Math.Max(0, version.Length - 2));
          version = version.Remove(Math.Max(0, version.Length - 2));
        }

        _logger.Debug("Response version : " + version + " attempt " + attemptNumberStr);

        return installer;
      }
      catch (Exception e)
      {
        _logger.Error("Unable to fetch SW info from PelvatorServer " + e.Message);
        return null;
      }
    }

    private PromtailSettings? CreateAndSendSettingsRequest(String endpoint, String userName)
    {
      try
      {
        var args = new Dictionary<string, string>{
          {HostName, Environment.MachineName},
          {UserName, userName},
          { AgentVersion, GetAgentVersion()}
        };

        _logger.Debug("Check promtail settings " + endpoint);

        HttpStatusCode httpStatusCode = RestCaller.Call(endpoint, out PromtailSettings? promtailSettings, args);
        _logger.Debug("Response code : " + httpStatusCode);

        if (!HttpStatusCode.OK.Equals(httpStatusCode)){
          return null;
        }

         _logger.Debug($"Response promtail settings :Hash {promtailSettings.HashCode} XpathQuery {promtailSettings.XpathQuery}");
        return promtailSettings;
      }
      catch (WebException e)
      {
        // A 304 Not Modified response yields null without an error log; other web errors are
        // logged.
        if(HttpStatusCode.NotModified.Equals(((HttpWebResponse)e?.Response)?.StatusCode)) {
          return null;
        }
        _logger.Error("Unable to fetch SW info from PelvatorServer " + e.Message);
        return null;
      }
      catch (Exception e)
      {
        _logger.Error("Unable to fetch SW info from PelvatorServer " + e.Message);
        return null;
      }
    }
    
     private String GetAgentVersion()
    {
      try
      {
        String installedVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        return installedVersion.Remove(installedVersion.LastIndexOf('.'));
      }
      catch (Exception e)
      {
        _logger.Error("Unable to GetAgentVersion " + e.Message);
        return "";
      }
    }
  }
}
