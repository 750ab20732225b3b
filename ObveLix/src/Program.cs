/*
 * Entry point. It pulls the extension id from its own command line by the same rules as MyHost and
 * uses the id to name the log file. It then sets up logging and the version, and builds MyHost
 * with three browser definitions. Finally it handles the --register and --unregister arguments
 * before listening for browser messages.
 */
namespace ObveLix;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using GarleVik.Log;
using GarleVik.Version;
using PelvatorNativeMessagingHost;
using GarleVik.Utils;
using GarleVik.Process;

internal class Program
{
    private const string CHROME_EXTENSION = "chrome-extension://";
    static Host Host = null;
    private static PelvatorMainLogger logger { get; set; } = null;
    static readonly string[] AllowedOrigins = new string[]
    {
        "chrome-extension://mfjhecbpfpgaamljbngeepkpalfddabc/",
    };
    static readonly string Description = "PELVATOR.ai Native Messaging Host";

    private static void Main(string[] args)
    {
        
        var currentProcess = Process.GetCurrentProcess();
        var cmdLine = ProcessUtils.GetCommandLine(currentProcess);
        // Without a command line the process exits before logging is configured, so nothing is
        // logged.
        if (cmdLine == null)
            return;


        int startIndex = cmdLine.IndexOf(CHROME_EXTENSION);
        string currentExtensionId = "";
        if (startIndex != -1 && startIndex + CHROME_EXTENSION.Length+32 <= cmdLine.Length)
        {
             currentExtensionId = cmdLine.Substring(startIndex + CHROME_EXTENSION.Length, 32);
        }
        else
        {
            var words = cmdLine.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                if (!string.IsNullOrEmpty(word) && word.Contains("@"))
                {
                    currentExtensionId = word;
                }
            }
        }

       
        // The log file path embeds the extension id, so hosts running for different extensions
        // write to separate files.
        PelvatorMainLogger.ConfigureLogger(Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(),
            "Public\\PelvatorCache\\logs\\extension_host_" + currentExtensionId + "_.log"));
        logger = new PelvatorMainLogger();
        VersionProvider.Construct(
            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
        logger.Info("Pelvator extension host start " + VersionProvider.VersionToPrint);
       
        
        // Construction can block until a client connects to the native messaging pipe, because
        // NativeMessageServer's constructor waits in Connect. This happens before any argument is
        // examined.
        Host = new MyHost(logger);
        var chromeBrowser = new ChromiumBrowser(
            "Google Chrome",
            @"SOFTWARE\Google\Chrome\",
            logger);
                
        var edgeBrowser = new ChromiumBrowser(
            "Microsoft Edge",
            @"SOFTWARE\Microsoft\Edge\",
            logger);
                
        var firefoxBrowser = new ChromiumBrowser(
            "Firefox",
            @"SOFTWARE\Mozilla\",
            logger);
                
        Host.SupportedBrowsers.Add(chromeBrowser);
        Host.SupportedBrowsers.Add(edgeBrowser);
        Host.SupportedBrowsers.Add(firefoxBrowser);
        
        
        // Each argument is tested with Contains. "--unregister" does not match "--register",
        // because its dashes are followed by "un".
        foreach (string arg in args)
        {
            if (arg.Contains("--register"))
            {
                // After registering, the loop goes on and the process still reaches Listen.
                Host.GenerateManifest(Description, AllowedOrigins, generateExeManifest: false);
                Host.Register();
            }
            else if (arg.Contains("--unregister"))
            {
                Host.Unregister();
                // Exits after unregistering, so Listen is never reached.
                Environment.Exit(0);
            }
        }

        // Listen runs after all arguments are handled, in a process that was not unregistering.
        Host.Listen();
    }
}
