/*
 * Checks for, downloads and installs a newer build of the running program after the communication
 * layer reports a successful sign-in. The AuthenticatedSuccessfully event starts OnAuthenticated,
 * which asks the update service whether a newer package exists and asks the user whether to
 * install it. If the user agrees, RunUpdate runs three steps in order: DownloadFile stores and
 * MD5-checks the package, RenameRunningExe moves the current executable to the temp folder, and
 * RenameNewExeAndLaunch puts the download in its place, starts it and exits. The processing flag,
 * guarded by sync, lets only one check run at a time. The progress dialog in modalDialog is reused
 * across retries. CleanUp deletes the moved-aside executable on a later start.
 */
using DrameRex.Domain;
using EndpointAgentDeploymentTool.Properties;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using System;
using Sirius;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EndpointAgentDeploymentTool.Converters;

namespace EndpointAgentDeploymentTool.AutoUpdate
{
    /// <summary>
    /// Update contract as seen by the host: channel choice, arguments to pass to the relaunched
    /// program, and removal of the file a previous update left behind.
    /// </summary>
    public interface ISiriusUpdater : IDisposable
    {
        string Channel { get; set; }
        string[] CommandlineArgs { get; set; }
        void CleanUp();
        string[] ValidChannels { get; }
    }

    public class SiriusUpdater : DialogViewModelBase, ISiriusUpdater
    {
        /// <summary>
        /// Passes the update client's log output to Common.Logging under the "SiriusClient" logger
        /// name.
        /// </summary>
        private class SirusLogger : ISiriusLogger
        {
            private static Common.Logging.ILog Logger = Common.Logging.LogManager.GetLogger("SiriusClient");

            public void LogError(string message, System.Net.HttpStatusCode? statusCode, System.Exception exception)
            {
                // The status code is nullable, so the text after the colon is empty when no HTTP
                // status was given.
                Logger.Error($"{message} : {statusCode}", exception);
            }

            public void LogInfo(string message)
            {
                Logger.Info(message);
            }
        }

        private static Common.Logging.ILog Logger = Common.Logging.LogManager.GetLogger("SiriusUpdater");

        private const string product = "epa-win";
        private const string packageName = "epa.win.dnd";
        private const string token = "YOUR_CONSUMER_API_TOKEN";

        private readonly INebulaCommunication communication;
        private readonly CancellationTokenSource cancelSource;
        private readonly IMessageBox messageBox;

        private readonly IModalHost modalHost;
        private readonly IApplicationHost appHost;
        /// <summary>
        /// Created on the first accepted update and kept, so a retry in RunUpdate updates the same
        /// dialog instead of opening another.
        /// </summary>
        private InWindowModalDialogViewModel modalDialog;

        /// <summary>
        /// Set while a check is in progress, so an authentication event that fires during a running
        /// check returns at once instead of starting a second check.
        /// </summary>
        private bool processing = false;
        private object sync = new object();

        public string[] ValidChannels { get; } = new string[] { "dev", "test", "beta", "release" };

        /// <summary>
        /// Sent as the installed package's channel in every update request.
        /// </summary>
        public string Channel { get; set; } = "release";

        public SiriusUpdater(INebulaCommunication communication, IMessageBox messageBox, IModalHost modalHost, IApplicationHost appHost, CancellationTokenSource cancelSource)
        {
            this.communication = communication;
            // Subscribed at construction, so the first update check starts with the next
            // successful authentication.
            communication.AuthenticatedSuccessfully += OnAuthenticated;
            this.cancelSource = cancelSource;
            this.messageBox = messageBox;
            this.modalHost = modalHost;
            this.appHost = appHost;
        }

        public string[] CommandlineArgs { get; set; }

        /// <summary>
        /// Deletes "&lt;entry exe name&gt;.old" from the temp folder, the copy RenameRunningExe
        /// moved there. For example, app.exe gives %TEMP%\app.exe.old. Any failure is only logged,
        /// so a file that is still locked stays until a later call.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                var entryAssemblyFile = System.Reflection.Assembly.GetEntryAssembly().Location;
                var filename = Path.GetFileName(entryAssemblyFile);
                var tempDir = Path.GetTempPath();

                var oldLoc = Path.Combine(tempDir, filename + ".old");

                if (File.Exists(oldLoc))
                {
                    File.Delete(oldLoc);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error cleaning up old file", e);
            }
        }

        /// <summary>
        /// This is an async void event handler, so every exception is caught here; none reaches the
        /// event source.
        /// </summary>
        private async void OnAuthenticated(object sender, EventArgs e)
        {

            // Test and set happen under one lock, so two events raised together cannot both pass.
            // The finally block clears the flag on every exit path.
            lock (sync)
            {
                if (processing)
                    return;

                processing = true;
            }

            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var localSemver = $"{version.Major}.{version.Minor}.{version.Build}";
                var siriusLogger = new SirusLogger();
                var client = new SiriusClient(siriusLogger);
                client.ConsumerApiToken = token;
                // Reuses the communication layer's HTTP handler, so update traffic goes through
                // the same handler pipeline as the signed-in connection.
                client.SetBaseHttpHandler(communication.BaseHandler);
                client.Host = new Uri(Settings.Default.SiriusUrl);
                client.Timeout = TimeSpan.FromMinutes(5);

                var request = new UpdateRequest
                {
                    product = product,
                    semver = "1.2.0",
                    build = "common",
                    installation_token = "dnd",
                    os_version = Environment.OSVersion.VersionString,
                    installed_packages = new InstalledPackage[]
                    {
                        new InstalledPackage { name = packageName, semver = localSemver, channel = Channel}
                    }
                };

                // Cancelling the shared cancelSource stops this call; the exception is caught
                // below and shown as an update error.
                var response = await client.CheckForUpdates(request, cancelSource.Token);

                // If the response, its manifest or its package list is missing, nothing happens
                // and the user is not told.
                if(response?.Manifest?.Packages != null)
                {
                    var package = response.Manifest.Packages.FirstOrDefault(p => p.Name.Equals(packageName, StringComparison.InvariantCultureIgnoreCase));

                    if (package != null && package.AvailablePackages.Any())
                    {
                        // Only the first offered package is considered, even if the service
                        // returns several.
                        var availablePackage = package.AvailablePackages.First();

                        // System.Version parsing: "3.5.0" compared with "3.4.7" gives a positive
                        // result, so the user is prompted; an equal or lower version does nothing.
                        // A semver with a suffix such as "-beta" throws FormatException, which
                        // ends in the error alert below.
                        var newVersion = new Version(availablePackage.Semver);
                        var oldVersion = new Version(localSemver);

                        if (newVersion.CompareTo(oldVersion) > 0)
                        {
                            var yes = messageBox.YesNo($"New version available ({availablePackage.Semver}). Would you like to download and update now?", "Update?");

                            if (yes)
                            {
                                if (modalDialog == null)
                                {
                                    modalDialog = new InWindowModalDialogViewModel(modalHost, null)
                                    {
                                        ShowDismiss = false,
                                        HeadingText = "UPDATING...",
                                        DetailsText = "Please wait",
                                        Icon = DialogIconEnum.Processing
                                    };

                                    modalHost.ShowModal(modalDialog);
                                }

                                // RunUpdate handles its own retries and error alerts. On success
                                // it ends the process, so control normally does not come back
                                // here.
                                await RunUpdate(client, availablePackage);
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking for updates", ex);
                // Sets DialogResult to false, alerts the user and dismisses the progress dialog,
                // which may not have been shown yet.
                ErrorUpdateAndCloseDialog("An error occured performing a software update. You may continue to use the current version. Please see log for more details.");
            }
            finally
            {
                lock (sync)
                {
                    processing = false;
                }
            }
        }

        /// <summary>
        /// Shared failure path: marks the dialog result false, shows the reason, then dismisses
        /// whatever modal is open.
        /// </summary>
        private void ErrorUpdateAndCloseDialog(string reason)
        {
            DialogResult = false;
            messageBox.Alert(reason, "Error");
            CleanupProgressDialog();
        }

        /// <summary>
        /// On any failure the user can retry. A retry calls this method again with the same client
        /// and package, so every step repeats, including the space check and a fresh download, and
        /// errorCaption is reset to its default.
        /// </summary>
        private async Task RunUpdate(SiriusClient client, AvailablePackage availablePackage)
        {
            var errorCaption = "Error Downloading Updates";
            try
            {
                // The download goes to the process's current directory, which is not necessarily
                // the folder of the executable being replaced.
                var downloadDirectory = Environment.CurrentDirectory;

                modalDialog.DetailsText = "Verifying available drive space";

                Logger.Info("Verifying available drive space");

                var driveInfo = new DriveInfo(Path.GetPathRoot(downloadDirectory));

                // Converts bytes to megabytes in decimal. For example, 524,288,000 bytes gives 500
                // MB.
                var availableMegaBytes = driveInfo.AvailableFreeSpace / 1024m / 1024m;

                Logger.Info($"Drive - {driveInfo.Name}; Available Free Space: {driveInfo.AvailableFreeSpace} bytes");

                if(availableMegaBytes < DrameRex.Business.Common.MinimumDriveSpaceMegaBytes)
                {
                    // Changes the title of the retry prompt so a space shortage is shown apart
                    // from a download error.
                    errorCaption = "Drive Space Warning";
                    throw new Exception($"Available drive space of {availableMegaBytes} MB is not enough space on {driveInfo.Name} to download the update.");
                }

                modalDialog.DetailsText = "Downloading Update";
                Logger.Info("Downloading update");

                var localFile = await DownloadFile(client, availablePackage, downloadDirectory);

                Logger.Info("Renaming current exe");
                // Order matters: the running executable must be moved away before the downloaded
                // file can take its file name.
                var filename = RenameRunningExe();

                Logger.Info("Putting new file in place");
                RenameNewExeAndLaunch(localFile, filename);
            }
            catch (Exception e)
            {
                Logger.Error("Error updating", e);
                var yes = messageBox.YesNo("An error has occured while updating." + Environment.NewLine + Environment.NewLine + e.Message + Environment.NewLine + Environment.NewLine + "Would you like to try again?", errorCaption);
                if (yes)
                {
                    await RunUpdate(client, availablePackage);
                }
                else
                {
                    ErrorUpdateAndCloseDialog("An error occured performing a software update. You may continue to use the current version. Please see log for more details.");
                }
            }
        }

        /// <summary>
        /// Writes the package to "update.tmp" in the given directory and checks its MD5 against the
        /// manifest. Any earlier copy is deleted first. The stream is opened read-write so the same
        /// handle can be rewound and hashed after the download.
        /// </summary>
        private async Task<string> DownloadFile(SiriusClient client, AvailablePackage availablePackage, string downloadDirectory)
        {
            try
            {
                string localFile = Path.Combine(downloadDirectory, "update.tmp");
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }

                using (var fs = new FileStream(localFile, FileMode.Create, FileAccess.ReadWrite))
                using (MD5 md5 = MD5.Create())
                {
                    var url = new Uri(client.Host.Scheme + "://" + availablePackage.FileHash.Url);
                    await client.DownloadFile(url, fs, cancelSource.Token);
                    fs.Seek(0, SeekOrigin.Begin);

                    byte[] hash = md5.ComputeHash(fs);

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        // "x2" writes two lowercase hex digits per byte, so the 16-byte MD5 hash
                        // becomes a 32-character string.
                        sb.Append(hash[i].ToString("x2"));
                    }

                    // The comparison ignores case. On a mismatch the bad file stays on disk and is
                    // deleted at the start of the next attempt.
                    if (!availablePackage.Md5.Equals(sb.ToString(), StringComparison.OrdinalIgnoreCase))
                        throw new ApplicationException("md5 hash mismatch");
                }

                return localFile;
            }
            catch (Exception e)
            {
                Logger.Error("Error downloading update", e);
                // Rethrows so that RunUpdate shows the retry prompt with this exception's message.
                throw;
            }
        }

        /// <summary>
        /// Moves the running executable to "&lt;name&gt;.old" in the temp folder and returns its
        /// bare file name. The downloaded file then takes that name in the original folder.
        /// </summary>
        private string RenameRunningExe()
        {
            try
            {
                modalDialog.DetailsText = "Moving existing application";
                var entryAssemblyFile = System.Reflection.Assembly.GetEntryAssembly().Location;
                var filename = Path.GetFileName(entryAssemblyFile);
                var tempDir = Path.GetTempPath();

                var oldLoc = Path.Combine(tempDir, filename + ".old");
                if (File.Exists(oldLoc))
                {
                    // If a leftover .old file cannot be deleted, for example because it is still
                    // in use, it is renamed to a GUID-named .old file so the fixed name becomes
                    // free.
                    try
                    {
                        File.Delete(oldLoc);
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Unable to delete existing file " + oldLoc + " Reason: " + e.Message);
                        var newOldLoc = Path.Combine(tempDir, Guid.NewGuid().ToString() + ".old");
                        File.Move(oldLoc, newOldLoc);
                    }
                }
                File.Move(entryAssemblyFile, oldLoc);
                return filename;
            }
            catch (Exception e)
            {
                Logger.Error("Error moving current application", e);
                throw;
            }
        }

        private void RenameNewExeAndLaunch(string tempFile, string filename)
        {
            // Target path is the entry assembly's folder plus the original file name, the place
            // RenameRunningExe has just emptied.
            var path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), filename);
            if (File.Exists(path))
            {
                Logger.Error("file still exists, so can't update");
                // Thrown so RunUpdate offers a retry instead of overwriting the existing file.
                throw new ApplicationException("Could not move existing application");
            }

            Logger.Info("Renaming existing application");
            File.Move(tempFile, path);

            modalDialog.DetailsText = "New version ready";
            Logger.Info("Waiting for current app to close");
            appHost.PrepForClose(false);
            // Fixed 400 ms pause between preparing to close and starting the new process.
            Thread.Sleep(400);

            Logger.Info("Starting new version");
            modalDialog.DetailsText = "Starting new Application";

            var arguments = string.Empty;
            if (CommandlineArgs != null)
            {
                // The original command-line arguments are passed on to the new process, joined
                // with single spaces.
                arguments = string.Join(" ", CommandlineArgs);
            }

            System.Diagnostics.Process.Start(path, arguments);
            CleanupProgressDialog();
            // The dialog is dismissed before the forced exit. From this point the new executable
            // is running in place of this one.
            appHost.Exit(true);
        }

        /// <summary>
        /// Dismisses the host's current modal; the modalDialog field keeps its reference.
        /// </summary>
        private void CleanupProgressDialog()
        {
            if (modalHost != null)
            {
                modalHost.DismissModal();
            }
        }

        public void Dispose()
        {
            CleanupProgressDialog();
        }
    }
}
