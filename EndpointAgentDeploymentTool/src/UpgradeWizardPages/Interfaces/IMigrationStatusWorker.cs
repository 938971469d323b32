/*
 * Contract for a worker that migrates the given clients and client groups. It reports progress
 * through the FileUploaded, StatusUpdated and Completed events, through property-change
 * notification, and through its status, detail, policy and group properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DrameRex.Domain.DataContract;
using DrameRex.Migration.Dto;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces
{
    public interface IMigrationStatusWorker : INotifyPropertyChanged
    {
        event EventHandler<EventArgs> FileUploaded;
        event EventHandler<EventArgs> StatusUpdated;
        event EventHandler<EventArgs> Completed;
        /// <summary>
        /// Interval between status checks; the unit is set by the implementing class.
        /// </summary>
        int StatusCheckInterval { get; set; }
        void StartMigration(IEnumerable<TBL_Client> clients, IEnumerable<TBL_ClientGroup> clientGroups);
        string MigrationFile { get; set; }
        string Id { get; }
        string Status { get; }
        string Detail { get; }
        IEnumerable<PolicyStatus> Policies { get; }
        IEnumerable<GroupStatus> Groups { get; }
        IEnumerable<TBL_Client> SelectedEndpoints { get; }
    }
}
