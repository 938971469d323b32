/*
 * Sets up process-wide logging, settings migration, a config-file watcher and the allowed TLS
 * protocols once in the static constructor, then builds and shows the main window at startup.
 * log4net is wired first so that Logger, fetched right after it, writes through the rolling file
 * appender. The -loglevel startup argument later changes only that appender's threshold. Unhandled
 * exceptions from the dispatcher, the app domain and unobserved tasks all go to the same logger.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Common.Logging;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Common.Logging.Log4Net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Common.Logging.Configuration;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using DrameRex.Business;

namespace EndpointAgentDeploymentTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after InitializeLog4Net has set the Common.Logging adapter, so it writes
        /// to the log4net appenders.
        /// </summary>
        private static readonly ILog Logger;
        protected static readonly ApplicationInfo generalAppInfo = new ApplicationInfo();
        /// <summary>
        /// Set by InitializeLog4Net and read by Application_Startup. It stays null if the log4net
        /// setup threw, and then the -loglevel argument is ignored.
        /// </summary>
        static RollingFileAppender rollingAppender;

        static App()
        {
            try
            {
                InitializeLog4Net();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to initialize log4net: " + ex.Message);
            }
            Logger = LogManager.GetLogger("App");
            

            try
            {
                Logger.Info("Application Version:" + generalAppInfo.ApplicationVersion);
                // When both values are empty, the code takes it that no user settings are stored
                // for this install yet. It then calls Upgrade to carry values forward from earlier
                // stored user settings.
                if (string.IsNullOrEmpty(EndpointAgentDeploymentTool.Properties.Settings.Default.NebulaUser) &&
                    string.IsNullOrEmpty(EndpointAgentDeploymentTool.Properties.Settings.Default.ProxyServer))
                {
                    EndpointAgentDeploymentTool.Properties.Settings.Default.Upgrade();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                MessageBox.Show("Error upgrading configuration file: " + ex.Message);
            }


            try
            {
                // Watches the whole directory that holds the executing assembly, not a single
                // file. The Renamed handler filters for the config file name.
                ConfigFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                ConfigFileWatcher.Renamed += ConfigFileWatcher_Renamed;
                ConfigFileWatcher.EnableRaisingEvents = true;
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                MessageBox.Show("Error watching config file: " + ex.Message);
            }

            // Replaces the process-wide protocol set for outgoing ServicePointManager connections
            // with TLS 1.1 and 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        static FileSystemWatcher ConfigFileWatcher { get; set; }

        private static void ConfigFileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Compares the new name with GlobalStrings.ExeConfigFile, exactly and with case. The
            // first matching rename hides the file, then unhooks and disposes the watcher, so
            // later renames are not handled.
            if (e.Name.Equals(GlobalStrings.ExeConfigFile))
            {
                File.SetAttributes(e.FullPath, FileAttributes.Hidden);
                ConfigFileWatcher.EnableRaisingEvents = false;
                ConfigFileWatcher.Renamed -= ConfigFileWatcher_Renamed;
                ConfigFileWatcher.Dispose();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (e.Args != null && e.Args.Any() && rollingAppender != null)
                {
                    // Only the first argument that starts with the exact lowercase prefix
                    // "-loglevel=" is used.
                    var logLevelArg = e.Args.FirstOrDefault(arg => arg.StartsWith("-loglevel="));
                    if (logLevelArg != null)
                    {
                        var args = logLevelArg.Split('=');
                        if (args != null && args.Any())
                        {
                            // Example: "-loglevel=Warn" splits into "-loglevel" and "Warn", is
                            // lowercased to "warn" and gives Level.Warn. Both "-loglevel=" and
                            // "-loglevel=verbose" fall back to Info.
                            var logLevel = Level.Info;
                            if (args.Count() >= 2)
                            {
                                switch (args[1].ToLower())
                                {
                                    case "debug":
                                        logLevel = Level.Debug;
                                        break;
                                    case "warn":
                                        logLevel = Level.Warn;
                                        break;
                                    case "error":
                                        logLevel = Level.Error;
                                        break;
                                }
                            }

                            // Only the file appender's threshold changes. The root level stays
                            // Debug, so the memory appender still receives debug events.
                            rollingAppender.Threshold = logLevel;
                        }
                    }
                }
            }
            finally
            {
            }

            //Handles WPF Dispatcher exceptions
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(CurrentDispatcherUnhandledException);

            //Handles Domain exceptions
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);

            //Handles Task Exceptions
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

            var window = new MainWindow();
            // The arguments reach the view model before the window is shown and before its Loaded
            // handler shows the agreement.
            window.ProcessArgs(e.Args);
            window.Show();
        }

        private static void InitializeLog4Net()
        {
            // Read by the %property{pid} token in the layout pattern below.
            log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            var properties = new NameValueCollection();
            properties["level"] = Level.Debug.ToString().ToUpper();
            LogManager.Adapter = new Log4NetLoggerFactoryAdapter(properties);

            var hier = log4net.LogManager.GetRepository() as Hierarchy;
            if (hier == null)
            {
                throw new Exception("Unable to cast log4net repository to Hierarchy");
            }
            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date pid:%property{pid} [%thread] %-5level %logger - %message%newline";
            patternLayout.ActivateOptions();
            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // The header is written at the top of each log file and carries the file version of
            // the executing assembly.
            patternLayout.Header = "**** D&D Version: " + versionInfo.FileVersion + "****" + Environment.NewLine;

            rollingAppender = new RollingFileAppender();
            rollingAppender.Threshold = Level.Info;
            rollingAppender.AppendToFile = true;
            rollingAppender.File = Path.Combine(DrameRex.Business.Common.LogDirectory, GlobalStrings.LogFileName);
            rollingAppender.Layout = patternLayout;
            // Rolling is by size: once the file reaches 20MB it is rolled, and at most five older
            // files are kept. StaticLogFileName keeps the active file under the same name.
            rollingAppender.MaxSizeRollBackups = 5;
            rollingAppender.MaximumFileSize = "20MB";
            rollingAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
            rollingAppender.StaticLogFileName = true;
            rollingAppender.ActivateOptions();
            hier.Root.AddAppender(rollingAppender);

            // Keeps logging events in memory next to the file. It has no threshold, so it gets
            // everything the Debug root level lets through.
            MemoryAppender memory = new MemoryAppender();
            memory.ActivateOptions();
            hier.Root.AddAppender(memory);

            hier.Root.Level = Level.Debug;
            hier.Configured = true;
        }

        void CurrentDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("Unhandled Exception", e.Exception);
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }

        static void TaskSchedulerUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Logs the event-args type as the message, with the task's aggregated exception
            // attached.
            Logger.Error(e.GetType(), e.Exception);
        }

        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so its string form is logged; for an Exception
            // this includes the stack trace.
            Logger.Error(e.ExceptionObject.ToString());
        }
    }
}
