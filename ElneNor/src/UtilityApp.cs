/*
 * Entry point that fills an Autofac container, parses the command line into an AppUtilityCmdArgs
 * instance registered in that container, and sets up the file logger. It then builds the container
 * and runs the Windows Forms message loop on an AppUtilityContext resolved from a lifetime scope.
 * Every registration, including the one made inside the command handler, must happen before
 * builder.Build, since a built container takes no more. The process stays in Application.Run until
 * the context ends its message loop.
 */
using Autofac;
using ElneNor.Configuration;
using GarleVik.Log;
using GarleVik.Utils;
using System;
using System.CommandLine;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElneNor
{
    internal static class UtilityApp
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Installs a plain context, so the command-line parsing that Main waits on below
            // continues on the thread pool.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var builder = new ContainerBuilder();

            // Every type in this assembly is registered as itself and as its interfaces, with one
            // instance per lifetime scope.
            builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly()).AsSelf().AsImplementedInterfaces().InstancePerLifetimeScope();
            builder.RegisterType<AppUtilityContext>();

            var adminOption = new Option<bool>(aliases: new[] { "--admin" }, description: "Execute with admin privileges") { IsRequired = false };
            var periodOption = new Option<int>(aliases: new[] { "--period" }, description: "Execution interval in minutes. 0 -- single execution") { IsRequired = false };
            var restoreOption = new Option<bool>(aliases: new[] { "--restore" }, description: "Restore default setting") { IsRequired = false };
            // The Description set in the initializer replaces the constructor's text, so help
            // shows "Default: 5001". The option still yields 0 when it is omitted.
            var pubPortOption = new Option<uint>(aliases: new[] { "--pub-port" }, description: "Message publishing port") { IsRequired = false, Description = "Default: 5001" };
            pubPortOption.AddAlias("-p");
            var queueHostOption = new Option<string>(aliases: new[] { "--queue-host" }, description: "Event queue bind address") { IsRequired = false };
            queueHostOption.AddAlias("-h");
            var subPortOption = new Option<uint>(aliases: new[] { "--sub-port" }, description: "Message subscription port") { IsRequired = false, Description = "Default: 5000" };
            subPortOption.AddAlias("-s");
            var devToolsPortOption = new Option<string>(aliases: new[] { "--devtools-port" },description: "DevTools port for the event queue bind address") { IsRequired = false, Description = "Default: 9222"};
            var lowCpuOption = new Option<string>(aliases: new[] { "--low-cpu" }, description: "Low CPU mode") { IsRequired = false };
            lowCpuOption.AddAlias("-c");
            var simplifiedSearchOption = new Option<string>(aliases: new[] { "--simplified-search" }, description: "Simplified search mode") { IsRequired = false };
            simplifiedSearchOption.AddAlias("-i");

            var rootCommand = new RootCommand("Command-line tool for AppUtility")
            {
                adminOption,
                periodOption,
                restoreOption,
                pubPortOption,
                queueHostOption,
                subPortOption,
                devToolsPortOption,
                lowCpuOption,
                simplifiedSearchOption
            };

            // The handler only records the parsed values as an instance in the container. It must
            // run before builder.Build, which is why Invoke runs first.
            rootCommand.SetHandler((context) =>
                {
                    // Options missing from args come back as their type defaults: false, 0 or
                    // null.
                    var cmdArgs = new AppUtilityCmdArgs
                    {
                        AdminMode = context.ParseResult.GetValueForOption(adminOption),
                        ExecutionPeriod = context.ParseResult.GetValueForOption(periodOption),
                        Restore = context.ParseResult.GetValueForOption(restoreOption),
                        PubPort = context.ParseResult.GetValueForOption(pubPortOption),
                        QueueHost = context.ParseResult.GetValueForOption(queueHostOption),
                        SubPort = context.ParseResult.GetValueForOption(subPortOption),
                        DevToolsPort = context.ParseResult.GetValueForOption(devToolsPortOption),
                        LowCpuMode = context.ParseResult.GetValueForOption(lowCpuOption),
                        SimplifiedSearch = context.ParseResult.GetValueForOption(simplifiedSearchOption)
                    };
                    builder.RegisterInstance(cmdArgs);
                }
                );
            // On a parse error or --help, the handler does not run, so no AppUtilityCmdArgs is
            // registered; Invoke's return code is ignored and startup continues.
            rootCommand.Invoke(args);

            // The log goes under the Public folder on the volume that holds the users directory.
            var logPath =
                 Path.Combine(
                     PathUtil.GetVolumenDriveForUsersCatalog(),
                     @"Public\PelvatorCache\logs\activator.log");
            PelvatorMainLogger.ConfigureLogger(logPath);

            var mainLogger = new PelvatorMainLogger();

            // Registered last, so Autofac resolves this instance as the default ILogger.
            builder.RegisterInstance(mainLogger).As<ILogger>();

            using (var container = builder.Build())
            using (var activatorScope = container.BeginLifetimeScope())
            {
                // This handler is installed only after the container is built, so failures before
                // this point are not logged by it.
                SetupException(container.Resolve<ILogger>());
                // Blocks until the context ends the message loop; the scope and container are
                // disposed only afterwards.
                Application.Run(activatorScope.Resolve<AppUtilityContext>());
            }
        }

        private static void SetupException(ILogger logger)
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, e) =>
                {
                    var exception = (Exception)e.ExceptionObject;
                    logger.Error(exception.ToString());
                };
        }
    }   
}
