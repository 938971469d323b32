/*
 * Wizard page that loads client groups and their endpoints from SQL into a tree for the user to
 * pick from. On Save it writes the picked groups to groups.json and the policies they use to XML
 * files, zips that folder and hands it to the migration worker. Load subscribes to the worker's
 * events, which update a modal dialog while the import runs; the Completed handler detaches them.
 * Load must run before Save, because Save reads the group list and relies on those subscriptions.
 */
using Common.Logging;
using DrameRex.Domain;
using DrameRex.Migration.Data;
using DrameRex.Migration.Data.Connectivity;
using DrameRex.Migration.Data.GroupStorage;
using DrameRex.Migration.Dto;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces;
using EndpointAgentDeploymentTool.UIHelpers;
using EndpointAgentDeploymentTool.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels
{
    public class SelectObjectsToMigrateViewModel : NotifyPropertyChangedBase, IWizardPageViewModel
    {
        /// <summary>
        /// Flat list of every group read from SQL; the tree in Groups holds these same objects.
        /// </summary>
        private IEnumerable<TBL_ClientGroup> groups;
        private readonly ILoginViewModel _loginViewModel;
        private readonly ICommunicateWithSql _sqlConnectivity;
        private readonly IMigrationStatusWorker _migrationStatusWorker;
        private readonly IModalHost _modalHost;
        private readonly IUpgradeViewModel _upgradeViewModel;
        private readonly IMessageBox _messageBox;
        private InWindowModalDialogViewModel _modalDialog;
        private static readonly ILog Logger = LogManager.GetLogger("SelectObjectsToMigrateViewModel");

        /// <summary>
        /// Holds only the root groups; children are reached through each group's Children.
        /// </summary>
        public ObservableCollection<TBL_ClientGroup> Groups { get; } = new ObservableCollection<TBL_ClientGroup>();

        public bool CanProceed { get; set; } = true;

        public bool CanShowBack { get; } = true;

        public bool CanGoBack { get; set; } = true;

        public bool CanCancel { get; set; } = true;

        public SelectObjectsToMigrateViewModel(IMessageBox messageBox,
            ICommunicateWithSql sqlConnectivity,
            IMigrationStatusWorker migrationStatusWorker,
            ILoginViewModel loginViewModel,
            IModalHost modalHost,
            IUpgradeViewModel upgradeViewModel)
        {
            _modalHost = modalHost;
            _messageBox = messageBox;
            _sqlConnectivity = sqlConnectivity;
            _loginViewModel = loginViewModel;
            _upgradeViewModel = upgradeViewModel;
            _migrationStatusWorker = migrationStatusWorker;
        }

        public bool OverridesNext
        {
            get { return false; }
        }

        private bool _isCanceling = false;

        public void Cancel()
        {
            if (!_isCanceling)
            {
                _isCanceling = true;
            }
        }

        /// <summary>
        /// Clears the previous tree before reloading, so repeated loads do not duplicate roots.
        /// </summary>
        public async Task Load()
        {
            Groups.Clear();
            groups = await this._sqlConnectivity.GetClientGroups();

            // Create tree structure
            var tree = await BuildTreeAndReturnRoots();

            foreach (var group in tree)
            {
                Groups.Add(group);
            }

            _migrationStatusWorker.FileUploaded += MigrationStatusWorker_FileUploaded;
            _migrationStatusWorker.StatusUpdated += MigrationStatusWorker_StatusUpdated;
            _migrationStatusWorker.Completed += MigrationStatusWorker_Completed;
        }

        /// <summary>
        /// Walks the flat list once, links each group under its parent and attaches its endpoints;
        /// only groups whose parent is AllClients are returned as roots.
        /// </summary>
        private async Task<IEnumerable<TBL_ClientGroup>> BuildTreeAndReturnRoots()
        {
            var roots = new List<TBL_ClientGroup>();
            foreach (var group in groups)
            {
                if (group.ID == TBL_ClientGroup.AllClients)
                {
                    // Skip special "All endpoints" group
                    continue;
                }

                if (group.PID == TBL_ClientGroup.AllClients)
                {
                    // Root level group
                    roots.Add(group);
                }
                else
                {
                    // Children of UngroupedClients get a suffix on their display name; this
                    // changes GroupName itself.
                    if (group.PID == TBL_ClientGroup.UngroupedClients)
                    {
                        group.GroupName = group.GroupName + " (Maps to default group in Nebula)";
                    }

                    // Child group
                    var parent = groups.FirstOrDefault(g => g.ID == group.PID);
                    // A group whose parent is not in the list becomes neither a root nor a child,
                    // so it does not show in the tree.
                    if (parent != null)
                    {
                        group.ParentPath = parent.FullName;
                        parent.Children.Add(group);
                    }
                }

                // Get clients for the group
                var clients = await _sqlConnectivity.GetClients(group);
                // Sets each endpoint's back-reference to its group, which the worker later uses to
                // write cloud IDs and names.
                clients.ToList().ForEach(f => f.Group = group);

                // Groups without endpoints get no ClientCollection child.
                if (clients.Any())
                {
                    // Add clients to group
                    var collection = new ClientCollection()
                    {
                        Count = clients.Count(),
                        Clients = clients
                    };
                    group.Children.Add(collection);
                }
            }
            return roots;
        }

        /// <summary>
        /// groups.json is written first because it yields the policy IDs that SavePolicies writes,
        /// and the zip is made from the finished folder. MigrationFile must be set before
        /// StartMigration. Any failure is logged and shown; one before ShowModal leaves no modal and
        /// no migration.
        /// </summary>
        public async Task Save()
        {
                try
                {
                    var tempPath = Path.GetTempPath();
                    // The folder is named from local time using the 12-hour "hh" format with no
                    // AM/PM marker.
                    var tempDir = new DirectoryInfo(tempPath).CreateSubdirectory(DateTime.Now.ToString("yyyyMMdd_hhmmss"));

                    var policies = SaveGroups(tempDir);
                    await SavePolicies(policies, tempDir);

                    // compress all payload into zip
                    var zipPath = ZipFolder(tempDir);

                    // Set before StartMigration, because the worker reads it during upload.
                    _migrationStatusWorker.MigrationFile = zipPath;

                    // Show modal
                    _modalDialog = new InWindowModalDialogViewModel(_modalHost, null)
                    {
                        HeadingText = "Importing...",
                        DetailsText = string.Empty,
                        Icon = DialogIconEnum.Processing
                    };
                    // The modal exists before the migration starts, so the worker's event handlers
                    // always find _modalDialog set.
                    _modalHost.ShowModal(_modalDialog);

                    _migrationStatusWorker.StartMigration(GetSelectedClients(), this.groups);
                }
                catch (Exception e)
                {
                    Logger.Error("Could not save payload", e);
                    _messageBox.Alert("Unable to save the selected groups for import\n\n" + e.Message, "Import");
                }
        }

        /// <summary>
        /// Checks only the root groups; a null IsSelected counts as not selected.
        /// </summary>
        public Task<ValidationResult> Validate()
        {
            if (Groups.Any(g => (g.IsSelected ?? false) || g.HasSelectedChild))
            {
                return Task.FromResult(ValidationResult.Success);
            }
            else
            {
                return Task.FromResult(new ValidationResult { IsValid = false, ErrorMessage = "Please select at least one group or set of endpoints" });
            }
        }

        /// <summary>
        /// All three handlers update the dialog created in Save.
        /// </summary>
        private void MigrationStatusWorker_FileUploaded(object sender, EventArgs e)
        {
            _modalDialog.DetailsText = "File uploaded";
        }

        private void MigrationStatusWorker_StatusUpdated(object sender, EventArgs e)
        {
            _modalDialog.DetailsText = _migrationStatusWorker.Status;
        }

        /// <summary>
        /// Also logs the worker's summary and detaches all three handlers, so the next Load
        /// subscribes once again.
        /// </summary>
        private void MigrationStatusWorker_Completed(object sender, EventArgs e)
        {
            // Only ErrorStatus is shown as a failure; every other final status as success.
            if (_migrationStatusWorker.Status == MigrationStatusWorker.ErrorStatus)
            {
                _modalDialog.HeadingText = "Operation failed!";
                _modalDialog.DetailsText = _migrationStatusWorker.Detail;
                _modalDialog.Icon = DialogIconEnum.Warning;
                _modalDialog.OptionalAction = new MenuItemViewModel
                {
                    Text = "Close",
                    Command = new ActionCommand
                    {
                        Action = CloseWizard
                    }
                };
            }
            else
            {
                _modalDialog.HeadingText = "Operation completed successfully!";
                _modalDialog.DetailsText = string.Empty;
                _modalDialog.Icon = DialogIconEnum.Success;
                _modalDialog.OptionalAction = new MenuItemViewModel
                {
                    Text = "Continue",
                    Command = new ActionCommand
                    {
                        Action = ContinueWizard
                    }
                };
            }

            Logger.Info(_migrationStatusWorker.ToString());

            // Detach handlers
            _migrationStatusWorker.FileUploaded -= MigrationStatusWorker_FileUploaded;
            _migrationStatusWorker.StatusUpdated -= MigrationStatusWorker_StatusUpdated;
            _migrationStatusWorker.Completed -= MigrationStatusWorker_Completed;
        }

        /// <summary>
        /// Dismisses the modal first, then moves to the wizard's last page.
        /// </summary>
        private void ContinueWizard()
        {
            _modalHost.DismissModal();
            _upgradeViewModel.DisplayLastPage();
        }

        /// <summary>
        /// Dismisses the modal and resets the wizard to its home screen.
        /// </summary>
        private void CloseWizard()
        {
            _modalHost.DismissModal();
            _upgradeViewModel.ResetWizardAndShowHome();
        }

        /// <summary>
        /// Fetches the policies for the given IDs and writes each one as "&lt;ID&gt;.xml"
        /// containing its Content text.
        /// </summary>
        private async Task SavePolicies(IEnumerable<Guid> policies, DirectoryInfo tempDir)
        {
            var data = await _sqlConnectivity.GetPolicies(policies);

            // Write the policies to disk
            foreach (TBL_Policy policy in data)
            {
                var path = Path.Combine(tempDir.FullName, string.Format("{0}.xml", policy.ID));
                using (var outputStream = File.CreateText(path))
                {
                    outputStream.Write(policy.Content);
                }
            }
        }

        private string ZipFolder(DirectoryInfo tempDir)
        {
            // The zip is written to the temp root, outside the folder it compresses, and named
            // "<AccountId>_<folder name>.zip"; CreateFromDirectory throws if that file already
            // exists.
            var path = Path.Combine(Path.GetTempPath(), this._loginViewModel.AccountId + "_" + tempDir.Name + ".zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir.FullName, path);
            return path;
        }

        /// <summary>
        /// Breadth-first walk from the roots that collects endpoints from selected ClientCollection
        /// children; a branch with no selected child is skipped.
        /// </summary>
        private IEnumerable<TBL_Client> GetSelectedClients()
        {
            var selectedClients = new List<TBL_Client>();
            var queue = Groups.ToList();
            while (queue.Any())
            {
                var current = queue[0];
                queue.RemoveAt(0);

                if(!current.HasSelectedChild)
                { continue; }

                // Add any selected client collections
                if (current.Children.Any(c => (c.IsSelected ?? false) && c is ClientCollection))
                {
                    selectedClients.AddRange(
                        current.Children.Where(c => (c.IsSelected ?? false) && c is ClientCollection)
                        .SelectMany(c => (c as ClientCollection).Clients));
                }

                // Only process groups
                if (current.Children.Any(c => c is TBL_ClientGroup && c.HasSelectedChild))
                {
                    // Once any child group has a selection, every child group is queued; the check
                    // at the top of the loop then drops the unselected ones.
                    queue.AddRange(
                        current.Children.Where(c => c is TBL_ClientGroup)
                        .Cast<TBL_ClientGroup>());
                }
            }

            return selectedClients;
        }

        /// <summary>
        /// Breadth-first walk that saves every group that is selected or has a selected child,
        /// roots first and then their descendants level by level, into groups.json.
        /// </summary>
        private IEnumerable<Guid> SaveGroups(DirectoryInfo tempDir)
        {
            // Serialise groups
            var groupFile = Path.Combine(tempDir.FullName, "groups.json");
            var storageGroups = new List<StorageGroup>();
            var queue = new List<TBL_ClientGroup>();
            foreach (var group in Groups)
            {
                // A null IsSelected counts as false.
                if (!group.IsSelected.GetValueOrDefault() && !group.HasSelectedChild)
                { continue; }

                storageGroups.Add(new StorageGroup(group));
                if (group.Children.Any(c => c is TBL_ClientGroup))
                {
                    queue.AddRange(
                        group.Children.Where(c => c is TBL_ClientGroup)
                        .Cast<TBL_ClientGroup>());
                }
            }

            while (queue.Any())
            {
                var current = queue[0];
                queue.RemoveAt(0);

                if (!current.IsSelected.GetValueOrDefault() && !current.HasSelectedChild)
                { continue; }

                storageGroups.Add(new StorageGroup(current));

                if (current.Children.Any(c => c is TBL_ClientGroup))
                {
                    queue.AddRange(
                        current.Children.Where(c => c is TBL_ClientGroup)
                        .Cast<TBL_ClientGroup>());
                }
            }

            using (var outputStream = File.CreateText(groupFile))
            {
                // The file is written and closed before the method returns, so the folder is
                // complete before it is zipped.
                outputStream.Write(JsonConvert.SerializeObject(storageGroups, Formatting.Indented));
            }

            // Return distinct list of policy guids used by this collection of groups
            return storageGroups.SelectMany(g => g.Clients).Select(c => c.PolicyID).Distinct();
        }
    }
}
