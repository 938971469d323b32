/*
 * Contract for discovering machines by IP range, Active Directory or file import, probing a
 * source, and refreshing, cancelling or clearing the results.
 */
using DrameRex.Domain;
using System.Collections.Generic;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public interface IProbeHost
    {
        void IPRange(NetworkCredViewModel networkCredentials);
        void ActiveDirectory(NetworkCredViewModel networkCredentials);
        void ADImport(IEnumerable<ADComputer> adComputers, Dictionary<string, NebulaGroup> deployMap);
        void ImportFile(NetworkCredViewModel networkCredentials);
        /// <summary>
        /// Callers that omit prep pass true.
        /// </summary>
        void Probe(ISource source, bool prep = true);

        void Refresh();
        void ClearProbes();
        void Cancel();
        void Clear();
    }
}
