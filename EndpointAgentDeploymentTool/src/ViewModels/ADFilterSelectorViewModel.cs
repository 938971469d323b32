/*
 * Lets the user pick organizational units to filter on. The domain name and unit list are loaded
 * from IActiveDirectoryService on a background task, and failures are reported through IMessageBox
 * on the UI dispatcher. Clear deselects every unit and closes the dialog with a true result,
 * marking WasCleared so the caller can tell it apart from OK. Clone builds a copy that shares the
 * service, message box and token but fills its own collection with cloned units.
 */
using DrameRex.Domain;
using System;
using System.Collections.ObjectModel;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class ADFilterSelectorViewModel : DialogViewModelBase
    {
        private readonly IActiveDirectoryService adService;
        private readonly IMessageBox messageBox;
        private readonly CancellationToken cancelToken;
        private bool isLoading = true;

        /// <summary>
        /// Set only by ClearCommand; Clone does not copy it.
        /// </summary>
        public bool WasCleared { get; set; }

        /// <summary>
        /// Copies the loading flag and a clone of each unit in order; DomainName is not carried
        /// over.
        /// </summary>
        public ADFilterSelectorViewModel Clone()
        {
            var selector = new ADFilterSelectorViewModel(adService, messageBox, cancelToken);
            selector.isLoading = isLoading;
            foreach (var ou in OUs)
            {
                selector.OUs.Add(ou.Clone());
            }

            return selector;
        }

        public ADFilterSelectorViewModel(IActiveDirectoryService adService, IMessageBox messageBox, CancellationToken cancelToken)
        {
            this.adService = adService;
            this.messageBox = messageBox;
            this.cancelToken = cancelToken;
            OUs = new ObservableCollection<OrganizationalUnit>();

            this.ClearCommand = new ActionCommand
            {
                Action = () =>
                {
                    WasCleared = true;
                    foreach (var ou in OUs)
                    {
                        ou.IsSelected = false;
                    }

                    // Clearing also completes the dialog, with the same true result that OKCommand
                    // gives.
                    DialogResult = true;
                }
            };
        }

        /// <summary>
        /// Returns at once; the caller can see completion only through IsLoading going false. OUs
        /// is emptied on the calling thread before the task starts, and the token is passed both to
        /// Task.Run and to each service call.
        /// </summary>
        public void Initialize()
        {
            IsLoading = true;
            OUs.Clear();

            Task.Run(async () =>
            {
                try
                {
                    // An authentication failure gets its own message, and any other failure of the
                    // domain lookup is reported as a network problem, as is a failure to retrieve
                    // the units below. These paths end loading with OUs empty.
                    DomainName = await this.adService.GetDomainName(cancelToken);
                }
                catch (AuthenticationException)
                {
                    ShowMessageBox("Active directory credentials are invalid.", "Credentials error");
                    IsLoading = false;
                    return;
                }
                catch (Exception)
                {
                    ShowMessageBox("Active directory domain controller could not be contacted. Please check your network settings.", "Network error");
                    IsLoading = false;
                    return;
                }

                try
                {
                    foreach (var ou in await this.adService.RetrieveOrganizationalUnits(cancelToken))
                    {
                        // The view is bound to OUs, so units are added on the UI dispatcher.
                        System.Windows.Application.Current.Dispatcher.Invoke(() => this.OUs.Add(ou));
                    }
                }
                catch (Exception)
                {
                    ShowMessageBox("Active directory domain controller could not be contacted. Please check your network settings.", "Network error");
                }

                // Reached after a unit retrieval failure as well, so loading ends with whatever
                // units were added before the error.
                this.IsLoading = false;
            }, cancelToken);
        }

        public bool IsLoading
        {
            get { return this.isLoading; }
            set
            {
                if (this.isLoading != value)
                {
                    this.isLoading = value;
                    this.FirePropertyChanged("IsLoading");
                }
            }
        }

        public string LoadingMessage { get { return "Loading Organization"; } }

        public string ApplyLabel { get { return "Apply Filter"; } }

        public string ClearLabel { get { return "Clear Filter"; } }

        public string DomainName { get; set; }

        public ActionCommand ClearCommand { get; set; }

        public ObservableCollection<OrganizationalUnit> OUs { get; set; }

        /// <summary>
        /// Invoke waits for Alert to return on the UI thread before the background task goes on to
        /// set IsLoading.
        /// </summary>
        private void ShowMessageBox(string message, string caption)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => this.messageBox.Alert(message, caption));
        }
    }
}
