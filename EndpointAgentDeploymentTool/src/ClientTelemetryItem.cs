/*
 * Telemetry item that carries a string payload, a status and an error, identified by a GUID
 * created once at construction.
 */
using System;
using Beacon;
using Beacon.Enums;

namespace EndpointAgentDeploymentTool
{
    public class ClientTelemetryItem : ITelemetryItem
    {
        public ClientTelemetryItem()
        {
            ItemId = Guid.NewGuid();
        }

        public Guid ItemId { get; }
        public string Payload { get; set; }
        public TelemetryItemStatus Status { get; set; }
        public Exception Error { get; set; }        

        /// <summary>
        /// Accepts any payload, including null or empty.
        /// </summary>
        public bool ValidatePayload()
        {
            return true;
        }
    }
}
