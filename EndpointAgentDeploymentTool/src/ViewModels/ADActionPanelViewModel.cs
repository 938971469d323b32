/*
 * Drives the action bar of an Active Directory panel: MenuItems holds Retry, Preview and Apply in
 * that order, and Cancel and Change sit outside it as separate properties. Each flag setter
 * recomputes which of these items is visible or enabled. Preview and Cancel toggle IsPreviewing,
 * which swaps Preview and Change for Apply and Cancel. Apply sets IsApplying and hands off to
 * IApplyGroupStructure. Retry only raises ShouldRetryInitialization for an outside observer to act
 * on, and credentials come from a modal dialog through IDialogHost and feed the ScanningAs
 * caption.
 */
using DrameRex.Domain;
using EndpointAgentDeploymentTool.UIHelpers;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class ADActionPanelViewModel : NotifyPropertyChangedBase
    {
        private readonly IApplyGroupStructure applyGroupStructure;
        private readonly IDialogHost dialogHost;
        /// <summary>
        /// Created in the constructor; the flag setters below write to these items, so they must
        /// exist before any setter runs.
        /// </summary>
        private MenuItemViewModel retryInitializationMenuItem;
        private MenuItemViewModel previewMenuItem;
        private MenuItemViewModel applyMenuItem;
        private NetworkCredViewModel creds;
        /// <summary>
        /// Starts true without going through the setter, so the Preview item stays hidden until a
        /// caller sets IsLoading to false.
        /// </summary>
        private bool isLoading = true;
        private bool isInitializationError = false;
        private bool isCancelled = false;
        private bool isPreviewing = false;
        private bool isApplying = false;
        private bool shouldRetryInitialization = false;

        public ObservableCollection<MenuItemViewModel> MenuItems { get; private set; }

        public MenuItemViewModel CancelPreviewCommand { get; private set; }

        public MenuItemViewModel ChangeCredentialsCommand { get; private set; }

        /// <summary>
        /// Null means no explicit credentials; ScanningAs then falls back to the current Windows
        /// account.
        /// </summary>
        public NetworkCredViewModel Creds
        {
            get { return this.creds; }
            set
            {
                if (this.creds != value)
                {
                    this.creds = value;
                    this.FirePropertyChanged("Creds");
                }
            }
        }

        public bool IsLoading
        {
            get { return this.isLoading; }
            set
            {
                if (value != isLoading)
                {
                    this.isLoading = value;
                    this.FirePropertyChanged("IsLoading");
                    // Preview is offered only when nothing is loading, no preview is open and
                    // initialization did not fail; the IsPreviewing setter applies the same test.
                    this.previewMenuItem.IsVisible = !this.isLoading && !this.isPreviewing && !this.isInitializationError;
                }
            }
        }

        /// <summary>
        /// The change notification for this caption is raised by ProvideCredentials, not by the
        /// Creds setter.
        /// </summary>
        public string ScanningAs { 
            get
            {
                var userName = Creds != null ? Creds.Username : WindowsIdentity.GetCurrent().Name ?? "";

                return "Scanning Active Directory as " + userName;
            }
        }

        public bool IsInitializationError
        {
            get { return this.isInitializationError; }
            set
            {
                if (this.isInitializationError != value)
                {
                    this.isInitializationError = value;
                    this.FirePropertyChanged("IsInitializationError");
                    // Retry is shown and enabled exactly while initialization is in error.
                    this.retryInitializationMenuItem.IsVisible = this.isInitializationError;
                    this.retryInitializationMenuItem.IsEnabled = this.isInitializationError;
                }
            }
        }

        public bool IsCancelled
        {
            get { return this.isCancelled; }
            set
            {
                if (value != isCancelled)
                {
                    this.isCancelled = value;
                    this.FirePropertyChanged("IsCancelled");
                }
            }
        }

        public bool IsPreviewing
        {
            get { return this.isPreviewing; }
            set
            {
                if (value != isPreviewing)
                {
                    this.isPreviewing = value;
                    this.FirePropertyChanged("IsPreviewing");
                    // Entering preview hides Preview and Change and shows Apply and Cancel;
                    // leaving it reverses all four.
                    this.previewMenuItem.IsVisible = !this.isPreviewing && !this.isLoading && !this.IsInitializationError;
                    this.ChangeCredentialsCommand.IsVisible = !this.IsPreviewing;
                    this.applyMenuItem.IsVisible = this.isPreviewing;
                    this.CancelPreviewCommand.IsVisible = this.IsPreviewing;
                }
            }
        }

        public bool IsApplying
        {
            get { return this.isApplying; }
            set
            {
                if (value != isApplying)
                {
                    this.isApplying = value;
                    this.FirePropertyChanged("IsApplying");
                }
            }
        }

        /// <summary>
        /// No backing field: the Apply item's IsEnabled is the stored value, so setting this
        /// enables or disables that button directly.
        /// </summary>
        public bool CanApply
        {
            get { return this.applyMenuItem.IsEnabled; } 
            set
            {
                if (value != this.applyMenuItem.IsEnabled)
                {
                    this.applyMenuItem.IsEnabled = value;
                    this.FirePropertyChanged("CanApply");
                }
            }
        }

        public ADActionPanelViewModel(IApplyGroupStructure applyGroupStructure, IDialogHost dialogHost)
        {
            this.applyGroupStructure = applyGroupStructure;
            this.dialogHost = dialogHost;

            // Cancel and Change are exposed as their own properties and are not added to
            // MenuItems.
            CancelPreviewCommand = new MenuItemViewModel
            {
                Text = "Cancel",
                Command = new ActionCommand { Action = this.Cancel },
                IsEnabled = true,
                IsVisible = false
            };

            ChangeCredentialsCommand = new MenuItemViewModel
            {
                Text = "Change",
                Command = new ActionCommand { Action = this.ProvideCredentials },
                IsVisible = true,
                IsEnabled = true
            };

            MenuItems = new ObservableCollection<MenuItemViewModel>();

            // Retry's parameter is true, so a click always requests a retry through
            // RetryInitialization.
            this.retryInitializationMenuItem = new MenuItemViewModel
            {
                Text = "Retry",
                Command = new ActionWithParam<bool>(this.RetryInitialization),
                Parameter = true,
                IsEnabled = false,
                IsVisible = false
            };

            MenuItems.Add(this.retryInitializationMenuItem);

            this.previewMenuItem = new MenuItemViewModel
            {
                Text = "Preview",
                Command = new ActionWithParam<bool>(this.Preview),
                Parameter = true,
                IsEnabled = true,
                IsVisible = false
            };

            MenuItems.Add(this.previewMenuItem);

            this.applyMenuItem = new MenuItemViewModel
            {
                Text = "Apply",
                Command = new ActionCommand { Action = this.ApplyADGroups },
                Parameter = null,
                IsEnabled = false,
                IsVisible = false
            };

            MenuItems.Add(this.applyMenuItem);
        }

        /// <summary>
        /// Flags the cancellation first, then leaves preview through Preview(false) so the buttons
        /// return to their pre-preview state.
        /// </summary>
        private void Cancel()
        {
            this.IsCancelled = true;
            this.Preview(false);
        }

        /// <summary>
        /// The setter notifies only on change, so once this is true a second Retry click raises
        /// nothing until someone sets it back to false.
        /// </summary>
        public bool ShouldRetryInitialization
        {
            get { return this.shouldRetryInitialization; }
            set
            {
                if (value != this.ShouldRetryInitialization)
                {
                    this.shouldRetryInitialization = value;
                    this.FirePropertyChanged("ShouldRetryInitialization");
                }
            }
        }

        private void RetryInitialization(bool retry)
        {
            this.ShouldRetryInitialization = retry;
        }

        /// <summary>
        /// Starting a preview clears any earlier cancellation; leaving one keeps IsCancelled as it
        /// was, so the flag set by Cancel survives.
        /// </summary>
        private void Preview(bool preview)
        {
            if (preview)
            {
                this.IsCancelled = false;
            }

            this.IsPreviewing = preview;
        }

        /// <summary>
        /// IsApplying is raised before the group structure call is made.
        /// </summary>
        private void Apply(bool apply)
        {
            this.IsApplying = apply;
            applyGroupStructure.ApplyNebulaGroups();
        }

        private void ApplyADGroups()
        {
            Apply(true);
        }

        /// <summary>
        /// A fresh credentials model is shown each time, and only an accepted dialog with a
        /// non-empty user name is kept. Cancelling, or accepting with no user name, clears Creds,
        /// so scanning reverts to the current Windows account even if credentials had been set
        /// before.
        /// </summary>
        private void ProvideCredentials()
        {
            var creds = new NetworkCredViewModel
            {
                ShowUseProxy = false,
                UseProxy = false,
                Title = "Active Directory Credentials"
            };

            var host = new Credentials(creds);

            var dialogResult = dialogHost.ShowDialog(host);

            if (dialogResult.GetValueOrDefault() && !string.IsNullOrEmpty(creds.Username))
            {
                this.Creds = creds;
            }
            else
            {
                this.Creds = null;
            }

            // Raised here because ScanningAs is derived from Creds and the Creds setter does not
            // announce it.
            this.OnPropertyChanged("ScanningAs");
        }
    }
}
