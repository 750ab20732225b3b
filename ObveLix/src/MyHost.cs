/*
 * Chooses which pair of named pipes to serve from the browser extension that launched the process.
 * At construction it reads its own command line to find the extension id, ends other running
 * copies of this executable that were started for the same id, and then creates a
 * ConfigurationServer and a NativeMessageServer with that browser's pipe prefixes. Messages the
 * base Host receives from the browser go to the NativeMessageServer's queue. Configuration travels
 * the other way, through ConfigurationServer's writes to standard output. If setup throws, the
 * error is logged and both servers stay null, so received messages are dropped by the
 * null-conditional call.
 */
namespace ObveLix;

using System;
using GarleVik.Log;
using PelvatorNativeMessagingHost;

using System.IO.Pipes;


using System.Threading.Tasks;
using GarleVik.Process;

public class MyHost : Host
{
    /// <summary>
    /// Origin prefix on the command line that comes just before a 32-character extension id.
    /// </summary>
    private const string CHROME_EXTENSION = "chrome-extension://";
    private const string PelvatorChromeNativeMessaging = "pelvator_chrome_native_messaging_";
    private const string PelvatorEdgeNativeMessaging = "pelvator_edge_native_messaging_";
    private const string PelvatorFirefoxNativeMessaging = "pelvator_firefox_native_messaging_";
    private const string PelvatorChromeConfiguration = "pelvator_chrome_configuration_";
    private const string PelvatorEdgeConfiguration = "pelvator_edge_configuration_";
    private const string PelvatorFirefoxConfiguration = "pelvator_firefox_configuration_";

    /// <summary>
    /// These ids are matched with Contains against the id found on the command line.
    /// </summary>
    private const string ChromeExtensionId = "mfjhecbpfpgaamljbngeepkpalfddabc";
    private const string EdgeExtensionId = "manadnkdekhhfjhdkgmhnpeknbanccgn";
    private const string FirefoxExtensionId = "pelvator@pelvator.ai";

    private ConfigurationServer? configurationServer;
    private NativeMessageServer? nativeMessageServer;
    private NamedPipeServerStream? messagesServer;

    public override string Hostname => "ai.pelvator.agent";

    public MyHost(ILogger Logger) : base(Logger, false)
    {
        try
        {
            // Runs before any server is created, because the id it returns also selects the pipe
            // prefixes.
            var currentExtensionId = DetectAndKillOtherInstancesOfHost();
            if (currentExtensionId.Contains(ChromeExtensionId))
            {
                configurationServer = new ConfigurationServer(Logger, PelvatorChromeConfiguration);
                nativeMessageServer = new NativeMessageServer(Logger, PelvatorChromeNativeMessaging);
                logger.Info("Start in Chrome Mode");
            }
            else if (currentExtensionId.Contains(EdgeExtensionId))
            {
                configurationServer = new ConfigurationServer(Logger, PelvatorEdgeConfiguration);
                nativeMessageServer = new NativeMessageServer(Logger, PelvatorEdgeNativeMessaging);
                logger.Info("Start in Edge Mode");
            }
            else if (currentExtensionId.Contains(FirefoxExtensionId))
            {
                configurationServer = new ConfigurationServer(Logger, PelvatorFirefoxConfiguration);
                nativeMessageServer = new NativeMessageServer(Logger, PelvatorFirefoxNativeMessaging);
                logger.Info("Start in Firefox Mode");
            }
            else
            {
                configurationServer = new ConfigurationServer(Logger, PelvatorChromeConfiguration);
                nativeMessageServer = new NativeMessageServer(Logger, PelvatorChromeNativeMessaging);
                logger.Info("Start in Chrome Mode");
            }
        }
        catch (Exception e)
        {
            logger.Error("Error: " + e?.ToString());
        }
    }


    private static string DetectAndKillOtherInstancesOfHost()
    {
        var currentExtensionId = "";
        // kill previous extension host
        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        var processesByName = System.Diagnostics.Process.GetProcessesByName(currentProcess.ProcessName);
        var cmdLine = ProcessUtils.GetCommandLine(currentProcess);
        // When the command line is unavailable, the empty id returns before any process is
        // inspected.
        if (cmdLine == null)
            return currentExtensionId;

        
        int startIndex = cmdLine.IndexOf(CHROME_EXTENSION);

        // Checks that 32 characters follow the prefix, so Substring cannot throw on a short
        // command line.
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
                    // The loop does not stop at a match, so the last quoted piece containing '@'
                    // wins.
                    currentExtensionId = word;
                }
            }
        }
        

        foreach (var process in processesByName)
        {
            if (process.Id == currentProcess.Id)
                continue;
         var   cmdLineProcess = ProcessUtils.GetCommandLine(process);
            // A host whose command line can't be read can't be matched to an extension.
            if (cmdLineProcess == null)
                continue;
            
             startIndex = cmdLineProcess.IndexOf(CHROME_EXTENSION);

            if (startIndex != -1 && startIndex + CHROME_EXTENSION.Length+32 <= cmdLineProcess.Length)
            {
                string foundExtensionId = cmdLineProcess.Substring(startIndex + CHROME_EXTENSION.Length, 32);
                if (currentExtensionId.Equals(foundExtensionId))
                {
                    // If Kill throws, the exception leaves this method and the constructor's catch
                    // logs it, so no servers are created.
                    process.Kill();
                }
                
            }
            else
            {
                var words = cmdLineProcess.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var word in words)
                {
                    if (!string.IsNullOrEmpty(word) && word.Contains("@"))
                    {

                        if (currentExtensionId.Equals(word))
                        {
                            process.Kill();
                        }
                    }
                }
            }
          
        }

        return currentExtensionId;
    }


    protected override void ProcessReceivedMessage(string data)
    {
        // Send only queues the message (a timer writes the queue to the pipe), so a slow or
        // reconnecting pipe never blocks reading from the browser, and messages keep their order.
        nativeMessageServer?.Send(data);
    }
}
