using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Common.Logging;

using DrameRex.Business.Entities;
using DrameRex.Business.Services;
using DrameRex.Business.UserLogin;
using DrameRex.Domain;
using DrameRex.Domain.Enums;

using NebulaCommunication.Contract;

namespace DrameRex.Business.LocalMachineDeployment
{
    /// <summary>
    /// Keeps the agent installers and the files the techniques send in the push install folder,
    /// and runs an install or uninstall on one target with the technique that fits it: this
    /// machine runs the bootstrapper itself, a Mac is reached over SSH, Windows through
    /// MBRemoteExec (or WMI when asked for, or when MBRemoteExec is not loaded).
    /// </summary>
    public class DeployTechniqueManager : NotifyPropertyChangedBase, IDeploymentTechniqueManager
    {
        #region Fields

        private static readonly ILog Logger = LogManager.GetLogger("DeployTechniqueManager");

        /// <summary>
        /// The batch files and the Mac shell script are embedded under this prefix, each named as
        /// it is written to the push install folder.
        /// </summary>
        private const string ScriptResourcePrefix = "DrameRex.Business.Scripts.";

        private readonly INebulaCommunication nebulaCommunication;
        private readonly IDnDSettings settings;
        private readonly IMessageBox messageBox;
        private readonly CancellationToken cancelToken;

        /// <summary>
        /// One download pass at a time; a new sign-in waits for the pass before it.
        /// </summary>
        private readonly SemaphoreSlim preparing = new SemaphoreSlim(1, 1);

        private bool isReady;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the manager. The installers are fetched after each console sign-in
        /// (<see cref="INebulaCommunication.AuthenticatedSuccessfully"/>).
        /// </summary>
        /// <param name="nebulaCommunication">The console client.</param>
        /// <param name="settings">Where the installer versions and the last account are kept.</param>
        /// <param name="messageBox">Tells the user when the installers cannot be fetched.</param>
        /// <param name="cancelToken">The application's token; stops the downloads.</param>
        public DeployTechniqueManager(INebulaCommunication nebulaCommunication, IDnDSettings settings, IMessageBox messageBox, CancellationToken cancelToken)
        {
            this.nebulaCommunication = nebulaCommunication;
            this.settings = settings;
            this.messageBox = messageBox;
            this.cancelToken = cancelToken;

            this.nebulaCommunication.AuthenticatedSuccessfully += NebulaCommunication_AuthenticatedSuccessfully;
        }

        #endregion

        #region IDeploymentTechniqueManager

        /// <summary>
        /// Raised when the installers cannot be fetched, after the user was told why.
        /// </summary>
        public event EventHandler ApplicationShutdownRequired;

        /// <summary>
        /// True once every installer the console offers is in the push install folder, and it
        /// offers at least one.
        /// </summary>
        public bool IsReady
        {
            get { return isReady; }
            private set
            {
                if (isReady != value)
                {
                    isReady = value;
                    FirePropertyChanged("IsReady");
                }
            }
        }

        /// <summary>
        /// The ports the techniques connect to: SSH, RPC (WMI), NetBIOS session and SMB (admin share).
        /// </summary>
        public IEnumerable<int> ProbedPorts { get; } = new[] { 22, 135, 139, 445 };

        /// <summary>
        /// Deploy to Windows targets through WMI only.
        /// </summary>
        public bool WMIOnly { get; set; }

        /// <summary>
        /// Installs the agent on the target. Fails without running anything while the installers
        /// are not there.
        /// </summary>
        public Task<RemoteTechniqueResult> TryDeployToTarget(ITargetMachine target, CancellationToken cancelToken)
        {
            return RunTechnique(target, cancelToken, true);
        }

        /// <summary>
        /// Removes the agent from the target.
        /// </summary>
        public Task<RemoteTechniqueResult> TryUninstallFromTarget(ITargetMachine target, CancellationToken cancelToken)
        {
            return RunTechnique(target, cancelToken, false);
        }

        #endregion

        #region Techniques

        /// <summary>
        /// Runs the technique chosen for the target and turns its result and the text it wrote into
        /// a <see cref="RemoteTechniqueResult"/>. A technique that throws gives a failed result
        /// carrying the exception's message.
        /// </summary>
        private async Task<RemoteTechniqueResult> RunTechnique(ITargetMachine target, CancellationToken cancelToken, bool install)
        {
            // The techniques may write from process and SSH event threads.
            var outputText = new StringWriter();
            var errorText = new StringWriter();
            var output = TextWriter.Synchronized(outputText);
            var errorOutput = TextWriter.Synchronized(errorText);
            var success = false;

            var action = install ? "install" : "uninstall";
            if (install && !IsReady)
            {
                errorOutput.WriteLine("The installers are not downloaded yet.");
            }
            else
            {
                var technique = ChooseTechnique(target);
                var techniqueName = technique.GetType().Name;
                Logger.Info($"Starting {action} on \"{target}\" with {techniqueName}");
                output.WriteLine(string.Format(GlobalStrings.OutputHeaderFormat, techniqueName, target));
                errorOutput.WriteLine(string.Format(GlobalStrings.ErrorOutputHeaderFormat, techniqueName, target));

                if (!(technique is LocalMachineDeployTechnique) && target.RemoteAdminCredentials == null)
                {
                    errorOutput.WriteLine($"No credentials were given for \"{target}\".");
                }
                else
                {
                    try
                    {
                        success = install
                            ? await technique.InstallToSingleTarget(target, cancelToken, output, errorOutput)
                            : await technique.UninstallFromSingleTarget(target, cancelToken, output, errorOutput);
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Error during {action} on \"{target}\" with {techniqueName}", e);
                        errorOutput.WriteLine(e.Message);
                    }
                }
            }

            Logger.Info($"The {action} on \"{target}\" {(success ? "succeeded" : "failed")}");
            return new RemoteTechniqueResult
            {
                IsSuccess = success,
                Output = outputText.ToString(),
                ErrorMessage = errorText.ToString()
            };
        }

        /// <summary>
        /// This machine: the local technique. A Mac (by its OS name): SSH. Else Windows: MBRemoteExec,
        /// unless WMI only was asked for or MBRemoteExec is not loaded, then WMI.
        /// </summary>
        private IRemoteTechnique ChooseTechnique(ITargetMachine target)
        {
            if (IsTargetLocal(target))
            {
                return new LocalMachineDeployTechnique();
            }
            if (!string.IsNullOrEmpty(target.OS) && target.OS.IndexOf("mac", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new SshDeployTechnique();
            }
            if (WMIOnly || !IsMBRemoteExecLoaded())
            {
                return new WmiDeployTechnique();
            }
            return new MBRemoteTechnique(new UserLoginFactory());
        }

        /// <summary>
        /// The same test the techniques make: the host name is this machine's or "localhost", or
        /// one of the addresses is local.
        /// </summary>
        private static bool IsTargetLocal(ITargetMachine target)
        {
            if (!string.IsNullOrEmpty(target.HostName) &&
                (target.HostName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) ||
                 target.HostName.Equals("localhost", StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
            var service = new TargetMachineService();
            return target.IPAddresses != null && target.IPAddresses.Any(ip => service.IsLocalAddress(ip.ToString()));
        }

        /// <summary>
        /// The application extracts and loads MBRemoteExec at start; when that failed it is not
        /// among the loaded assemblies.
        /// </summary>
        private static bool IsMBRemoteExecLoaded()
        {
            var name = Path.GetFileNameWithoutExtension(GlobalStrings.MBRemoteExec);
            return AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Installers

        private void NebulaCommunication_AuthenticatedSuccessfully(object sender, AccountInfoEventArgs e)
        {
            // The sign-in goes on at once; the files come in the background.
            var accountId = e?.AccountInfo?.Id;
            Task.Run(() => PrepareFiles(accountId));
        }

        /// <summary>
        /// Writes the scripts to the push install folder, fetches the installers the console
        /// offers where the copy there is missing, of another version or of another account, and
        /// keeps their versions. IsReady is false while this runs. When the installers cannot be
        /// fetched at all, the user is told and the application asked to close.
        /// </summary>
        private async Task PrepareFiles(string accountId)
        {
            try
            {
                await preparing.WaitAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                IsReady = false;
                WriteScripts();

                var accountChanged = settings.LastAccountId != accountId;
                var status = await nebulaCommunication.GetAccountInstallerInformation();
                var installers = status?.Installers?.Values.ToList() ?? new List<InstallerStatus>();

                // A result that is not ready carries the current version back.
                var win = await FetchInstaller(installers, InstallerStatusTypeEnum.win_full, settings.MsiInstallerVersion, accountChanged);
                settings.MsiInstallerVersion = win.NewVersion;
                var xp = await FetchInstaller(installers, InstallerStatusTypeEnum.win_xp_full, settings.MsiInstallerXPVersion, accountChanged);
                settings.MsiInstallerXPVersion = xp.NewVersion;
                var mac = await FetchInstaller(installers, InstallerStatusTypeEnum.mac_os, settings.MacInstallerVersion, accountChanged);
                settings.MacInstallerVersion = mac.NewVersion;
                // A console that offers no installer leaves nothing to deploy.
                var ready = win.IsReady && xp.IsReady && mac.IsReady && installers.Any(i => (InstallerState)i.Status == InstallerState.Ok);

                // The account is kept only once all its installers are there, so a partial pass
                // is fetched again on the next sign-in.
                if (ready)
                {
                    settings.LastAccountId = accountId;
                }
                IsReady = ready;
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Installer download cancelled");
            }
            catch (Exception e)
            {
                Logger.Error("Unable to fetch the installers", e);
                messageBox.Alert(e.Message, GlobalStrings.Warning);
                ApplicationShutdownRequired?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                preparing.Release();
            }
        }

        /// <summary>
        /// Downloads one installer unless the copy in the push install folder is already this
        /// version for this account. One the console does not offer (missing, or not built) counts
        /// as ready, so it does not hold back the others.
        /// </summary>
        private async Task<InstallerDownloadResult> FetchInstaller(IEnumerable<InstallerStatus> installers, InstallerStatusTypeEnum type, string currentVersion, bool accountChanged)
        {
            var installer = installers.FirstOrDefault(i => i.InstallerType == type);
            if (installer == null || (InstallerState)installer.Status != InstallerState.Ok)
            {
                Logger.Warn($"The console offers no {type.ToFriendlyName()}");
                return new InstallerDownloadResult(true, currentVersion);
            }

            var fileName = type.InstallerName();
            var path = Path.Combine(Common.RemotePushInstallDirectory, fileName);
            if (!accountChanged && installer.Version == currentVersion && File.Exists(path))
            {
                Logger.Info($"{type.ToFriendlyName()} {currentVersion} is up to date");
                return new InstallerDownloadResult(true, currentVersion);
            }

            Logger.Info($"Downloading {type.ToFriendlyName()} {installer.Version}");
            var downloaded = await nebulaCommunication.DownloadInstaller(installer, fileName) && File.Exists(path);
            if (!downloaded)
            {
                Logger.Error($"{type.ToFriendlyName()} {installer.Version} could not be downloaded");
            }
            return new InstallerDownloadResult(downloaded, downloaded ? installer.Version : currentVersion);
        }

        /// <summary>
        /// Writes the embedded install and uninstall batch files and the Mac install script to the
        /// push install folder, replacing older copies.
        /// </summary>
        private static void WriteScripts()
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ScriptResourcePrefix, StringComparison.Ordinal)))
            {
                var path = Path.Combine(Common.RemotePushInstallDirectory, resource.Substring(ScriptResourcePrefix.Length));
                using (var source = assembly.GetManifestResourceStream(resource))
                using (var target = File.Create(path))
                {
                    source.CopyTo(target);
                }
                Logger.Debug($"Wrote {path}");
            }
        }

        #endregion
    }
}
