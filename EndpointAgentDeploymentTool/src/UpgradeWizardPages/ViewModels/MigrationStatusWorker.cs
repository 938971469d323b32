/*
 * Uploads a migration zip to the cloud service and then polls the job on a background task until
 * its status reads Completed or Error, raising FileUploaded, StatusUpdated and Completed along the
 * way. Status, Detail, Policies and Groups are overwritten by each poll, and subscribers and
 * ToString read them from there. MigrationFile must be set before StartMigration, because the
 * upload reads it. After polling ends, a Completed job has its group results merged with the local
 * groups and endpoints passed to StartMigration.
 */
using Common.Logging;
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using DrameRex.Migration.Dto;
using EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces;
using EndpointAgentDeploymentTool.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.ViewModels
{
    public class MigrationStatusWorker : NotifyPropertyChangedBase, IMigrationStatusWorker
    {
        /// <summary>
        /// Used for both the upload and every status poll.
        /// </summary>
        private readonly INebulaCommunication nebulaCommunication;
        /// <summary>
        /// Supplies the AccountId sent with the upload and with each poll.
        /// </summary>
        private readonly ILoginViewModel loginViewModel;

        /// <summary>
        /// Created and started by StartMigration.
        /// </summary>
        private Task workerTask;

        /// <summary>
        /// Status values reported by the service; the poll loop stops only on CompletedStatus or
        /// ErrorStatus, and any other value simply shows as progress text.
        /// </summary>
        public const string CreatedStatus = "Created";
        public const string StartedStatus = "Started";
        public const string ImportingPoliciesStatus = "Importing Policies";
        public const string ImportingGroupsStatus = "Importing Groups";
        public const string CompletedStatus = "Completed";
        public const string ErrorStatus = "Error";
        private static readonly ILog Logger = LogManager.GetLogger("MigrationStatusWorker");

        /// <summary>
        /// Both stay null until StartMigration assigns them; the result processing after polling
        /// reads them.
        /// </summary>
        private IEnumerable<TBL_Client> clients;
        private IEnumerable<TBL_ClientGroup> clientGroups;

        /// <summary>
        /// Milliseconds to wait between polls, spent in Thread.Sleep on the worker's thread.
        /// </summary>
        public int StatusCheckInterval { get; set; } = 2000;

        public string MigrationFile { get; set; } = string.Empty;

        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Stays "Not Created" until a poll succeeds, since GetMigrationStatus writes it only once
        /// Id is set.
        /// </summary>
        public string Status { get; set; } = "Not Created";

        public string Detail { get; set; } 
        /// <summary>
        /// The same endpoint objects passed to StartMigration, so group changes made after
        /// completion are visible here.
        /// </summary>
        public IEnumerable<TBL_Client> SelectedEndpoints { get { return clients; } }

        private List<PolicyStatus> policies = new List<PolicyStatus>();
        private List<GroupStatus> groups = new List<GroupStatus>();


        public event EventHandler<EventArgs> FileUploaded;
        public event EventHandler<EventArgs> StatusUpdated;
        public event EventHandler<EventArgs> Completed;

        public IEnumerable<PolicyStatus> Policies
        {
            get { return policies; }
            // The two Except calls find entries in one sequence but not the other, using the
            // element type's equality; when neither has any, the current list object is kept. A
            // null value makes Except throw, which fails the poll that assigned it.
            private set
            {
                var added = policies.Except(value).ToList();
                var removed = value.Except(policies).ToList();

                if (added.Any() || removed.Any())
                {
                    policies = value.ToList();
                }
            }
        }

        public IEnumerable<GroupStatus> Groups
        {
            get { return groups; }
            // Replaces the list only when its contents differ, by the same rule as the Policies
            // setter.
            private set
            {
                var added = groups.Except(value).ToList();
                var removed = value.Except(groups).ToList();

                if (added.Any() || removed.Any())
                {
                    groups = value.ToList();
                }
            }
        }

        public MigrationStatusWorker(INebulaCommunication nebulaCommunication, ILoginViewModel loginViewModel)
        {
            this.nebulaCommunication = nebulaCommunication;
            this.loginViewModel = loginViewModel;
        }

        /// <summary>
        /// All three raisers run from inside the worker task, not from the caller of
        /// StartMigration.
        /// </summary>
        protected virtual void OnFileUploaded(EventArgs e)
        {
            FileUploaded?.Invoke(this, e);
        }

        protected virtual void OnStatusUpdated(EventArgs e)
        {
            StatusUpdated?.Invoke(this, e);
        }

        protected virtual void OnCompleted(EventArgs e)
        {
            Completed?.Invoke(this, e);
        }

        public void StartMigration(IEnumerable<TBL_Client> clients, IEnumerable<TBL_ClientGroup> clientGroups)
        {
            this.clients = clients;
            this.clientGroups = clientGroups;

            // The upload, polling and final processing run in order inside this task;
            // StartMigration returns as soon as it is started.
            this.workerTask = new Task(async () =>
            {
                try
                {
                    var id = await UploadFile();
                    // Polls once before FileUploaded fires, so handlers already see the first
                    // Status.
                    await GetMigrationStatus();
                    OnFileUploaded(new EventArgs());

                    if (!string.IsNullOrEmpty(id))
                    {
                        await GetMigrationStatus();
                        // Repeats until the service reports Completed or Error; any other status
                        // keeps the loop going, with a StatusUpdated event after each poll.
                        while ((this.Status != MigrationStatusWorker.CompletedStatus) && (this.Status != MigrationStatusWorker.ErrorStatus))
                        {
                            System.Threading.Thread.Sleep(StatusCheckInterval);
                            await GetMigrationStatus();
                            OnStatusUpdated(new EventArgs());
                        }
                    }
                    else
                    {
                        // An empty Id is recorded as an error instead of being polled.
                        this.Status = MigrationStatusWorker.ErrorStatus;
                        this.Detail = "Unable to upload the file.";
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions rethrown by UploadFile or GetMigrationStatus end up here, and the
                    // job is marked as an error.
                    Status = ErrorStatus;
                    Detail = "A critical error prevented the migration from completing.";
                    Logger.Error("An exception occurred in the migration task",ex);
                }

                // Runs after both success and failure, so Completed is always raised; both Process
                // methods do nothing unless Status is Completed.
                ProcessGroupsWithResults();
                ProcessClientsWithResults();
                OnCompleted(new EventArgs());
            });

            this.workerTask.Start();
        }

        /// <summary>
        /// Sets FullPath from the local group whose ID, as a string, equals ZenletixId; groups without
        /// a match keep theirs. Does nothing unless Completed.
        /// </summary>
        private void ProcessGroupsWithResults()
        {
            if (Status == CompletedStatus)
            {
                foreach (var group in Groups)
                {
                    if (clientGroups.Any(g => g.ID.ToString() == group.ZenletixId))
                    {
                        group.FullPath = clientGroups.First(g => g.ID.ToString() == group.ZenletixId).FullName;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each endpoint's local group ID to the cloud ID or name. The first result per ZenletixId
        /// wins and later duplicates are skipped, since Dictionary.Add throws on a repeated key.
        /// Endpoints whose group is absent from the results stay unchanged.
        /// </summary>
        private void ProcessClientsWithResults()
        {
            if (Status == CompletedStatus)
            {
                var nebulaIds = new Dictionary<string, string>();
                var nebulaNames = new Dictionary<string, string>();
                foreach (var group in Groups)
                {
                    if (nebulaIds.ContainsKey(group.ZenletixId))
                    {
                        continue;
                    }

                    nebulaIds.Add(group.ZenletixId, group.NebulaId);
                    nebulaNames.Add(group.ZenletixId, group.Name);
                }

                foreach (var endpoint in clients)
                {
                    if (nebulaIds.ContainsKey(endpoint.GroupID.ToString()))
                    {
                        // we need to use the nebula name for the ungrouped endpoints group
                        if (endpoint.GroupID == TBL_ClientGroup.UngroupedClients)
                        {
                            endpoint.Group.GroupName = nebulaNames[endpoint.GroupID.ToString()];
                        }
                        else
                        {
                            endpoint.Group.NebulaID = nebulaIds[endpoint.GroupID.ToString()];
                        }
                    }
                }
            }
        }

        private async Task<string> UploadFile()
        {
            try
            {
                // Fails early with the path as the message; the catch below logs this and rethrows
                // it.
                if (!File.Exists(MigrationFile))
                {
                    throw new FileNotFoundException(MigrationFile);
                }

                // The returned job ID is kept in Id, and every later poll depends on it.
                this.Id = await this.nebulaCommunication.UploadZenletixMigration(loginViewModel.AccountId, MigrationFile);

                string accountId = loginViewModel.AccountId;

                // Shortens long account IDs for the log: a 12-character "ABCDEFGHIJKL" becomes
                // "ABCDE...HIJKL"; IDs of 10 characters or fewer are logged whole.
                if (accountId.Length > 10)
                {
                    accountId = accountId.Substring(0, 5) + "..." + accountId.Substring(accountId.Length - 5);
                }

                Logger.Debug("Migration job created - " + accountId + "/" + this.Id);

                return this.Id;
            }
            catch (Exception e)
            {
                Logger.Error("Could not upload ZENLETIX migration file", e);
                throw e;
            }
        }

        private async Task<string> GetMigrationStatus()
        {
            try
            {
                // With no Id, nothing is fetched or changed and the method returns an empty
                // string.
                if (!String.IsNullOrEmpty(Id))
                {
                    var result = await nebulaCommunication.GetZenletixMigrationStatus(loginViewModel.AccountId, Id);

                    // One result replaces all four fields together, so they always describe the
                    // same poll.
                    this.Status = result.Status;
                    this.Detail = result.Detail;
                    this.Policies = result.Policies;
                    this.Groups = result.Groups;

                    return result.Status;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Could not get ZENLETIX migration status", e);
                throw e;
            }

            return string.Empty;
        }

        /// <summary>
        /// Always shows Status and Id; the policy and group details are appended only for a
        /// Completed job, and the completion handler logs this text.
        /// </summary>
        public override string ToString()
        {
            var buffer = new StringBuilder("Status: " + Status + Environment.NewLine);
            buffer.Append("Id: " + Id + Environment.NewLine);

            if (Status == CompletedStatus)
            {
                buffer.Append($"{Environment.NewLine}Policies: {Policies.Count()}{Environment.NewLine}");

                foreach (var policy in Policies)
                {
                    buffer.Append(Environment.NewLine + "Name: " + policy.Name + Environment.NewLine);
                    buffer.Append("State: " + policy.PolicyState + Environment.NewLine);
                    buffer.Append("Zenletix_Id: " + policy.ZenletixId + Environment.NewLine);
                    buffer.Append("Nebula_Id: " + policy.NebulaId + Environment.NewLine);
                }

                buffer.Append(Environment.NewLine);
                buffer.Append($"{Environment.NewLine}Groups: {Groups.Count()}{Environment.NewLine}");

                foreach (var group in Groups)
                {
                    buffer.Append(Environment.NewLine + "Name: " + group.Name + Environment.NewLine);
                    buffer.Append("State: " + group.GroupState + Environment.NewLine);
                    buffer.Append("Zenletix_Id: " + group.ZenletixId + Environment.NewLine);
                    buffer.Append("Nebula_Id: " + group.NebulaId + Environment.NewLine);
                    buffer.Append("Policy Name: " + group.PolicyName + Environment.NewLine);
                    buffer.Append("Zenletix_Pol_Id: " + group.ZenletixPolicyId + Environment.NewLine);
                    buffer.Append("Nebula_Pol_id: " + group.NebulaPolicyId + Environment.NewLine);
                }
            }

            return buffer.ToString();
        }
    }
}
