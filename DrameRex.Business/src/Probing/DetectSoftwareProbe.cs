/*
 * Decides whether the endpoint agent is deployed on a target machine by running a fixed chain of
 * remote detectors against each of its addresses. Probe runs detection only for machines that are
 * online and still undecided. Detect tries the FQDN, then the host name, then each IP address, and
 * stops at the first address that gives a definite answer. For one address, the RunDetectors
 * overloads call the enabled detectors in a fixed order and return the first non-null result, so
 * null means "could not tell", not "not deployed". The static switches are shared by every
 * instance, so turning one off disables that detector for all probes.
 */
using DrameRex.Business.Detectors;
using DrameRex.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;

namespace DrameRex.Business.Probing
{
    public class DetectSoftwareProbe : IActiveProbingTechnique
    {
        private static readonly ILog Logger = LogManager.GetLogger("DetectSoftwareProbe");

        /// <summary>
        /// These switches are static, so they apply to the whole process: changing one affects
        /// every DetectSoftwareProbe, including probes already running.
        /// </summary>
        public static bool DirectoryDetect { get; set; } = true;
        public static bool MacDetect { get; set; } = true;
        public static bool RemoteRegistryDetect { get; set; } = true;
        public static bool SCMDetect { get; set; } = true;
        public static bool WMIDetect { get; set; } = true;

        /// <summary>
        /// Passed unchanged to every detector call; nothing here sets it, so it stays null unless a
        /// caller assigns it before probing.
        /// </summary>
        public NetworkCredential DetectionCredentials { get; set; }

        private IDetector DirectoryDetector { get; set; }
        private IDetector MacDetector { get; set; }
        private IDetector RemoteRegistryDetector { get; set; }
        private IDetector ServiceControllerDetector { get; set; }
        private IDetector WMIDetector { get; set; }
        public DetectSoftwareProbe()
        {
            // Searches a fixed Program Files path plus the x86 Program Files folder as it resolves
            // on the local machine; DoNotVerify returns that path even when it does not exist
            // locally.
            DirectoryDetector = new DirectoryDetector(new List<string> { @"C:\Program Files", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolderOption.DoNotVerify) },
                GlobalStrings.InstalledProductName);
            RemoteRegistryDetector = new RemoteRegistryDetector(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GlobalStrings.ProductUninstallID);
            ServiceControllerDetector = new ServiceControllerDetector(new[] { GlobalStrings.ServiceName }, new Wrappers.ServiceControllerWrapper(), new UserLogin.UserLoginFactory());
            WMIDetector = new WmiDetector(GlobalStrings.InstalledProductName);
            MacDetector = new MacDetector();
        }

        /// <summary>
        /// Sets IsEndpointAgentDeployed from the first definite answer. If every attempt returns
        /// null, the property is left as it was, so a later Probe call still treats the machine as
        /// undecided.
        /// </summary>
        public void Detect(ITargetMachine machineToProbe, CancellationToken cancelToken)
        {
            bool? isProtected = null;
            if (!string.IsNullOrWhiteSpace(machineToProbe.FQDN))
            {
                isProtected = RunDetectors(machineToProbe.FQDN, cancelToken);
                if (isProtected != null)
                {
                    machineToProbe.IsEndpointAgentDeployed = isProtected;
                    return;
                }
            }
            if (!string.IsNullOrWhiteSpace(machineToProbe.HostName))
            {
                isProtected = RunDetectors(machineToProbe.HostName, cancelToken);
                if (isProtected != null)
                {
                    machineToProbe.IsEndpointAgentDeployed = isProtected;
                    return;
                }
            }
            if (machineToProbe.IPAddresses.Any())
            {
                isProtected = DetectByIPAddresses(machineToProbe.IPAddresses, cancelToken);
                if (isProtected != null)
                {
                    machineToProbe.IsEndpointAgentDeployed = isProtected;
                    return;
                }
            }
        }

        /// <summary>
        /// Tries each address in list order and returns the first definite answer; later addresses
        /// are not contacted once one answers. An empty list gives null.
        /// </summary>
        private bool? DetectByIPAddresses(IList<IPAddress> ipAddresses, CancellationToken cancelToken)
        {
            bool? isProtected = null;
            foreach(IPAddress ip in ipAddresses)
            {
                isProtected = RunDetectors(ip, cancelToken);
                if(isProtected != null)
                {
                    break;
                }
            }
            return isProtected;
        }

        /// <summary>
        /// Cancellation is checked before the first detector and after each detector that returned
        /// null, so a cancelled run returns null (undecided) rather than a partial negative. A
        /// detector further down the chain runs only when every earlier enabled detector returned
        /// null. For example, if SCM returns null and the registry returns false, the method
        /// returns false and never calls WMI, MAC or directory.
        /// </summary>
        private bool? RunDetectors(string host, CancellationToken cancelToken)
        {
            bool? isProtected = null;
            if (cancelToken.IsCancellationRequested)
            {
                return null;
            }
            if (SCMDetect)
            {
                isProtected = ServiceControllerDetector.Detect(host, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (RemoteRegistryDetect)
            {
                isProtected = RemoteRegistryDetector.Detect(host, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (WMIDetect)
            {
                isProtected = WMIDetector.Detect(host, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (MacDetect)
            {
                isProtected = MacDetector.Detect(host, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (DirectoryDetect)
            {
                isProtected = DirectoryDetector.Detect(host, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same chain as the host-name overload but calls each detector's IPAddress
        /// overload.
        /// </summary>
        private bool? RunDetectors(IPAddress ip, CancellationToken cancelToken)
        {
            bool? isProtected = null;
            if (cancelToken.IsCancellationRequested)
            {
                return null;
            }
            if (SCMDetect)
            {
                isProtected = ServiceControllerDetector.Detect(ip, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (RemoteRegistryDetect)
            {
                isProtected = RemoteRegistryDetector.Detect(ip, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (WMIDetect)
            {
                isProtected = WMIDetector.Detect(ip, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            if (MacDetect)
            {
                isProtected = MacDetector.Detect(ip, DetectionCredentials);
                if (isProtected != null)
                {
                    return isProtected;
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }
            }
            // There is no cancellation check after this step; the directory result, null or not,
            // is returned as is.
            if (DirectoryDetect)
            {
                isProtected = DirectoryDetector.Detect(ip, DetectionCredentials);
            }
            return isProtected;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and wraps the result in a completed task.
        /// Returns true whenever no exception escapes, even if detection was skipped or stayed
        /// undecided; false only signals a logged exception.
        /// </summary>
        public Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            try
            {
                // Skips machines that an earlier probe already decided. Also skips machines not
                // known to be online, because GetValueOrDefault treats null as not online.
                if (machine.IsEndpointAgentDeployed == null)
                {
                    if (machine.KnownToBeOnline.GetValueOrDefault())
                    {
                        Detect(machine, cancelToken);
                    }
                }
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return Task.FromResult(false);
            }
        }
    }
}
