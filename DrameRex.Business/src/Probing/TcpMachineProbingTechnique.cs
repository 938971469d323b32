/*
 * Checks whether a machine is online by opening TCP connections to a fixed list of ports on each
 * of its IP addresses. All attempts start at once. Probe then collects them one at a time as they
 * finish, until one succeeds, all have failed, or cancellation is requested. A successful
 * connection sets KnownToBeOnline.
 */
using DrameRex.Domain;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;
using Common.Logging;

namespace DrameRex.Business.Probing
{
    public class TcpMachineProbingTechnique : IActiveProbingTechnique
    {
        private static readonly ILog Logger = LogManager.GetLogger("TcpMachineProbingTechnique");

        /// <summary>
        /// Every one of these thirteen ports is tried on every address, so a machine with two
        /// addresses gets 26 concurrent attempts.
        /// </summary>
        private readonly IEnumerable<int> probePorts = new int[] { 138, 139, 80, 443, 22, 23, 25, 20, 21, 53, 161, 162, 389 };

        /// <summary>
        /// Resolves to true only when the connection completes. Refused connections, timeouts and
        /// other socket errors are logged and give false, and the socket is closed right after
        /// connecting.
        /// </summary>
        private async Task<bool> Connect(IPAddress ip, int port)
        {
            if (ip == null)
            {
                return false;
            }
            try
            {
                using (Socket s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {

                    IPEndPoint ep = new IPEndPoint(ip, port);

                    await Task.Factory.FromAsync<IPEndPoint>(s.BeginConnect, s.EndConnect, ep, null);
                    if (s.Connected)
                    {
                        return true;
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                Logger.Error(string.Format("TCP probing cancelled {0}:{1}", ip, port),oce);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return false;
        }

        public Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            if (machine.IPAddresses.Any())
            {
                // A machine already known to be online is not probed again; the method then just
                // reports true.
                if (machine.KnownToBeOnline != true)
                {
                    List<Task<bool>> discoveryTasks = new List<Task<bool>>();

                    foreach (IPAddress ip in machine.IPAddresses)
                    {
                        if(machine.KnownToBeOnline == true)
                        {
                            break;
                        }
                        foreach (int port in probePorts)
                        {
                            // This only stops adding attempts for the current address; the outer
                            // loop moves on, and the same check then skips every port of the next
                            // address.
                            if (cancelToken.IsCancellationRequested)
                            {
                                break;
                            }
                            discoveryTasks.Add(Connect(ip, port));
                        }
                    }
                    bool result = false;
                    do
                    {
                        // WaitAny returns the index of a finished task, and removing that task
                        // keeps the array and the list aligned for the next pass. For example,
                        // with three tasks, if the second finishes false it is removed and the
                        // other two are waited on again.
                        Task[] discoveryTasksArr = discoveryTasks.ToArray();
                        int taskIndex;
                        try
                        {
                            taskIndex = Task.WaitAny(discoveryTasksArr, cancelToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        if (cancelToken.IsCancellationRequested)
                        {
                            break;
                        }
                        result = discoveryTasks[taskIndex].Result;
                        discoveryTasks.RemoveAt(taskIndex);
                        // Attempts that have not finished are left running; they are neither
                        // cancelled nor awaited.
                        if (result)
                        {
                            machine.KnownToBeOnline = true;
                            break;
                        }
                    }
                    while (discoveryTasks.Count() > 0 && !cancelToken.IsCancellationRequested);

                }
                // Reports the flag rather than this run's result, so it is also true when an
                // earlier probe set it.
                return Task.FromResult(machine.KnownToBeOnline == true);
            }
            return Task.FromResult(false);
        }
    }
}
