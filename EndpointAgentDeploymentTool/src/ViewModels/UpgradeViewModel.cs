/*
 * Runs a fixed three-page upgrade wizard: SQL connection, object selection, then progress and
 * results. The constructor builds the pages, which share one SQL connectivity object and one
 * migration status worker, and blocks until the first page has loaded. Next validates the current
 * page, saves it, then moves forward and loads the next page; Previous and Cancel step back or
 * return to the home screen. Setting CurrentPage raises only CurrentPageViewModel, so every caller
 * raises NextButtonText itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DrameRex.Domain;
using DrameRex.Migration.Data.Connectivity;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces;
using EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels;
using EndpointAgentDeploymentTool.Services;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class UpgradeViewModel : NotifyPropertyChangedBase, IUpgradeViewModel
    {
        /// <summary>
        /// An index into wizardPageViewModels, kept between 0 and Count - 1 by the navigation
        /// methods.
        /// </summary>
        private int currentPageIndex = 0;
        private CancellationToken _cancelToken;
        private readonly IDialogHost _dialogHost;
        private readonly IMessageBox _messageBox;
        private readonly ICommunicateWithSql _sqlConnectivity;
        private readonly INavHost _navHost;
        private readonly IProbeHost _probeHost;
        private readonly IMigrationStatusWorker migrationStatusWorker;

        private readonly List<IWizardPageViewModel> wizardPageViewModels;
        public ICommand Cancel { get; private set; }
        public ICommand Next { get; private set; }
        public ICommand Previous { get; private set; }

        public int CurrentPage 
        { 
            get 
            { 
                return currentPageIndex; 
            } 
            set 
            { 
                // Assigning the current value raises nothing.
                if (currentPageIndex == value) return;

                currentPageIndex = value;
                FirePropertyChanged(@"CurrentPageViewModel");
            }
        }

        public IWizardPageViewModel CurrentPageViewModel
        {
            get
            {
                return wizardPageViewModels[currentPageIndex];
            }
        }

        public string NextButtonText
        {
            get
            {
                // Finish shows only on the last page when that page does not override Next, and
                // the selection page shows the import text. For example, on index 2 with
                // OverridesNext true, the button shows the Next text, because the finish page is
                // not the selection page.
                if (currentPageIndex == wizardPageViewModels.Count - 1 && CurrentPageViewModel.OverridesNext == false)
                {
                    return TranslationService.GetValue("WizardFinishButton");
                }
                else if (wizardPageViewModels[currentPageIndex].GetType() != typeof(SelectObjectsToMigrateViewModel))
                {
                    return TranslationService.GetValue("WizardNextButton");
                }
                else
                {
                    return TranslationService.GetValue("WizardImportButton");
                }
            }

        }

        public UpgradeViewModel(INebulaCommunication nebulaCommunication,
            IMessageBox messageBox,
            CancellationToken cancelToken,
            ILoginViewModel loginViewModel,
            INavHost navhost,
            IModalHost modalHost, IProbeHost probeHost, IDialogHost dialogHost)
        {
            _cancelToken = cancelToken;
            _messageBox = messageBox;
            _navHost = navhost;
            _probeHost = probeHost;
            _dialogHost = dialogHost;

            // Built with null arguments, this one object is shared by the connection page and the
            // selection page.
            _sqlConnectivity = new SqlCommunication(null, null);

            Cancel = new ActionCommand
            {
                Action = CancelUpgrade
            };
            Next = new AsyncCommand
            {
                Action = NextPage
            };
            Previous = new ActionCommand
            {
                Action = PreviousPage
            };

            migrationStatusWorker = new MigrationStatusWorker(nebulaCommunication, loginViewModel);

            // The order matters: NextPage special-cases index 1 as the selection page, and the
            // last index as the point where Next returns home.
            wizardPageViewModels = new List<IWizardPageViewModel>
            {
                // Create connection to SQL
                new ConnectToSqlViewModel(_messageBox, _sqlConnectivity, _dialogHost),
                // Select Data to Upgrade
                new SelectObjectsToMigrateViewModel(_messageBox, _sqlConnectivity, migrationStatusWorker, loginViewModel, modalHost, this),
                // Progress and Results
                new FinishPageViewModel(migrationStatusWorker, probeHost, this, cancelToken),
            };

            // Only the first page is loaded here, synchronously. Other pages load as Next reaches
            // them.
            CurrentPageViewModel.Load().Wait();
        }

        public void ResetWizardAndShowHome()
        {
            _navHost.ChangeScreen(CurrentScreenEnum.Home);
            ResetWizard();
        }

        public void ResetWizard()
        {
            CurrentPage = 0;
            FirePropertyChanged(@"NextButtonText");
        }

        /// <summary>
        /// Moves to the last page without calling that page's Load.
        /// </summary>
        public void DisplayLastPage()
        {
            CurrentPage = wizardPageViewModels.Count - 1;
            FirePropertyChanged(@"NextButtonText");
        }

        private void CancelUpgrade()
        {
            if (_messageBox.YesNo("Are you sure you want to cancel your migration to Draberia Nebula?", "Confirmation"))
            {
                ResetWizardAndShowHome();
            }
        }

        private async Task NextPage()
        {
            // A failed validation shows its message and leaves the page and index unchanged.
            var result = await this.wizardPageViewModels[this.currentPageIndex].Validate();

            if(!result.IsValid)
            {
                _messageBox.Alert(result.ErrorMessage, "Validation error");
                return;
            }

            var savedPage = this.currentPageIndex;
            await this.wizardPageViewModels[savedPage].Save();

            // On the selection page, Next stops after saving: the index does not change and no
            // page is loaded here. A page whose Save moved the wizard (the finish page resets it)
            // stays where it was put.
            if (currentPageIndex == 1 || currentPageIndex != savedPage) return;

            // On the last page, Next returns home and resets. The Load below then runs on page 0,
            // because currentPageIndex is 0 by that point.
            if (CurrentPage < wizardPageViewModels.Count - 1)
            {
                CurrentPage++;
            }
            else
            {
                ResetWizardAndShowHome();
            }
            FirePropertyChanged(@"NextButtonText");

            await wizardPageViewModels[currentPageIndex].Load();
        }

        private void PreviousPage()
        {
            // Moves back only if the current page allows it and is not the first. On page 0,
            // Previous goes to the home screen, and a page that disallows going back stays where
            // it is. The earlier page is not reloaded.
            if (wizardPageViewModels[currentPageIndex].CanGoBack && CurrentPage > 0)
            {
                CurrentPage--;
            }
            else if (CurrentPage == 0)
            {
                _navHost.ChangeScreen(CurrentScreenEnum.Home);
            }
            FirePropertyChanged(@"NextButtonText");
        }
    }
}
