using System;
using System.Reflection;
using System.Diagnostics;
using DrameRex.Domain;
using System.ComponentModel;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class AboutViewModel : NotifyPropertyChangedBase
    {
        private readonly IDeploymentTechniqueManager deploymentManager;

        /// <summary>
        /// Created lazily by BrowserCommand, so every read after the first returns the same
        /// instance.
        /// </summary>
        private ActionWithParam<string> browserCommand;

        public string WebsiteURL { get; } = "https://www.vendor.example";

        public string SupportURL { get; } = "https://support.vendor.example";

        public string GuidesURL { get; } = "http://links.vendor.example/support/dandd_handbook";

        public string AcademyURL { get; } = "https://academy.vendor.example";

        public string AcademyTargetURL { get; } = "https://www.vendor.example/business/academy/?utm_source=console&utm_medium=menu&utm_campaign=console_product_training";
        
        public string BlogURL { get; } = "https://blog.vendor.example";

        /// <summary>
        /// Empty rather than null so bound views show blank text until the manager becomes ready.
        /// </summary>
        private string winInstallerVersion = string.Empty;
        private string winXPInstallerVersion = string.Empty;
        private string macOSInstallerVersion = string.Empty;

        public AboutViewModel(IDeploymentTechniqueManager deploymentManager)
        {
            this.deploymentManager = deploymentManager;
            // Subscribing before the direct call below means a later change to ready also fills
            // the versions.
            this.deploymentManager.PropertyChanged += DeploymentManager_PropertyChanged;
            // A manager that is already ready raises no further event, so its versions are read now.
            DeploymentManager_PropertyChanged(deploymentManager, new PropertyChangedEventArgs("IsReady"));

            // Reads the version resource of this assembly's file on disk; ProductVersion is the
            // product version string, which can differ from the assembly version.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.Company = version.CompanyName;
            this.Copyright = version.LegalCopyright;
            this.Version = version.ProductVersion;
        }

        private void LaunchBrowser(string url)
        {
            // The URL is passed as the file name, so the shell chooses the handler, normally the
            // default browser.
            Process.Start(url);
        }

        private void DeploymentManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Installer versions are filled only while the manager is ready: when it raises
            // "IsReady", or at construction if it was ready already.
            if (e.PropertyName == "IsReady" &&
                deploymentManager.IsReady)
            {
                // The manager only decides when these are read; the values themselves come from
                // application settings.
                WinInstallerVersion = Properties.Settings.Default.MsiInstallerVersion;
                WinXPInstallerVersion = Properties.Settings.Default.MsiInstallerXPVersion;
                MacOSInstallerVersion = Properties.Settings.Default.MacInstallerVersion;
            }
        }

        /// <summary>
        /// These plain properties raise no change notification; the constructor fills them before
        /// any view can bind.
        /// </summary>
        public string Company { get; set; }

        public string Copyright { get; set; }

        public string Version { get; set; }

        public string WinInstallerVersion
        {
            get { return winInstallerVersion; }
            private set
            {
                winInstallerVersion = value;
                OnPropertyChanged("WinInstallerVersion");
            }
        }

        public string WinXPInstallerVersion
        {
            get { return winXPInstallerVersion; }
            private set
            {
                winXPInstallerVersion = value;
                OnPropertyChanged("WinXPInstallerVersion");
            }
        }

        public string MacOSInstallerVersion
        {
            get { return macOSInstallerVersion; }
            private set
            {
                macOSInstallerVersion = value;
                OnPropertyChanged("MacOSInstallerVersion");
            }
        }

        public ActionWithParam<string> BrowserCommand
        {
            get
            {
                if (browserCommand == null)
                {
                    // The command parameter is taken as the URL to open.
                    browserCommand = new ActionWithParam<string>(x => LaunchBrowser(x));
                }

                return browserCommand;
            }
        }
    }
}
