using DrameRex.Migration.Dto;
using System;
using System.Collections.Generic;

namespace EndpointAgentDeploymentTool.UpgradeWizardPages.Interfaces
{
    /// <summary>
    /// The EventArgs class to use when migration is complete.
    /// </summary>
    public class MigrationCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>
        /// The client.
        /// </value> 
        public IEnumerable<TBL_Client> Clients { get; private set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string Status { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationCompleteEventArgs"/> class.
        /// </summary>
        /// <param name="clients">The client dto.</param>
        /// <param name="status">The status.</param>
        public MigrationCompleteEventArgs(IEnumerable<TBL_Client> clients, string status)
        {
            // The sequence is stored as given, not copied. A lazy query passed in is enumerated by
            // each reader. Status can change after construction, but Clients cannot.
            this.Clients = clients;
            this.Status = status;
        }
    }
}
