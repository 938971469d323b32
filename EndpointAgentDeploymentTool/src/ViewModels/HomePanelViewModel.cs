/*
 * Backs a home screen: a screen-change action forwarded to INavHost, an IsSuperAdmin flag for
 * bindings, and a command that opens a support video address.
 */
using DrameRex.Domain;
using System.Diagnostics;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class HomePanelViewModel : NotifyPropertyChangedBase
    {
        private bool isSuperAdmin;
        private ActionCommand viewCommand;
        private string VideoURL { get; } = "https://links.vendor.example/support/video-migrate";

        public HomePanelViewModel(INavHost navHost)
        {
            // The action is bound to navHost.ChangeScreen at construction, so it keeps that host
            // for this instance's lifetime.
            this.SetScreenAction = new ActionWithParam<CurrentScreenEnum>(navHost.ChangeScreen);
        }

        public ActionWithParam<CurrentScreenEnum> SetScreenAction { get; private set; }

        public bool IsSuperAdmin
        { 
            get { return this.isSuperAdmin; }
            set
            {
                if (this.isSuperAdmin != value)
                {
                    this.isSuperAdmin = value;
                    OnPropertyChanged(nameof(IsSuperAdmin));
                }
            }
        }

        public ActionCommand ViewCommand
        {
            get
            {
                // Created on first read and reused afterwards.
                if (viewCommand == null)
                {
                    viewCommand = new ActionCommand
                    {
                        Action = this.LaunchVideoInDefaultBrowser
                    };
                }

                return viewCommand;
            }
        }

        private void LaunchVideoInDefaultBrowser()
        {
            // Process.Start is given the address string and leaves opening it to the operating
            // system's handler.
            Process.Start(this.VideoURL);
        }
    }
}
