/*
 * Entry point: it configures the shared log file, logs the version, starts the input and output
 * pipe services on separate tasks, and keeps the process alive with a sleep loop. The input
 * service constructor runs on the main thread and blocks until the first input client connects, so
 * the output task starts only after that connection.
 */
using GarleVik.Log;
using GarleVik.Utils;
using GarleVik.Version;
using PrivaRia;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

class Program
{
    private static PelvatorMainLogger logger;

    public static void Main(string[] args)
    {
        // The log goes under the Public folder of the users' volume, so every per-user instance
        // writes beneath the same PelvatorCache tree.
        PelvatorMainLogger.ConfigureLogger(Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), @"Public\PelvatorCache\logs\PrivaRia.log"));
        logger = new PelvatorMainLogger();
        PrivaRiaLogger.Init(logger);
        PrivaRiaLogger.Info("Start PrivaRia");

        string Version = VersionProvider.Version;
        string Build = "0";
        try
        {
            VersionProvider.Construct(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
            Version = VersionProvider.Version;
            Build = "0";
            if (!string.IsNullOrEmpty(Version))
            {
                Build = Version.Substring(Math.Max(0, Version.Length - 2));
                Version = Version.Remove(Version.Length - 2);
            }
        }
        catch
        {
            Version = "0.0.0";
            Build = "0";
        }
        PrivaRiaLogger.Info("PrivaRia Version "+Build+" "+ Version);

        Task inputTask = new Task(new NamedPipeServiceInput().ReadFromPipe);
        inputTask.Start();

        Task outputTask = new Task(new NamedPipeServiceOutput().start);
        outputTask.Start();
       
        while (true)
        {
            Thread.Sleep(1000);
        }
    }
}
