using Common.Logging;
using DrameRex.Domain;
using System;
using System.Net;

namespace DrameRex.Business.Detectors
{
    public class MacDetector : IDetector
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger("MacDetector");

        /// <summary>
        /// Test via SSH for the EA file system artifacts on the remote machine.
        /// </summary>
        /// <param name="endPoint">IP address of the remote machine.</param>
        public bool? Detect(IPAddress endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            bool isDetected = false;
            // Two install locations are tried over one SSH session, and finding either counts as
            // detected.
            string command = @"ls ""/Library/Application Support/Draberia/Draberia Endpoint Agent""";
            string ret = null;
            TargetMachine target = new TargetMachine(null) { IPAddress = endPoint.ToString(), RemoteAdminCredentials = networkCredential };

            using (SshCommunication sshComm = new SshCommunication())
            {
                try
                {
                    sshComm.Connect(target);

                    isDetected = sshComm.ExecuteSSH(command, null, "PlugIns", out ret);

                    if (!isDetected)
                    {
                        command = @"ls ""/Library/Application Support/Draberia/NebulaAgent""";
                        ret = null;

                        isDetected = sshComm.ExecuteSSH(command, null, "PlugIns", out ret);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Unable to deploy to endpoint via SSH - {ex}");
                    // Null means unknown, not "not installed". Disconnect still runs in the
                    // finally block.
                    return null;
                }
                finally
                {
                    sshComm.Disconnect();
                }
            }

            return isDetected;
        }

        public bool? Detect(string endPoint, NetworkCredential networkCredential, Action<string> messageCallback = null)
        {
            try
            {
                IPHostEntry iph = Dns.GetHostEntry(endPoint);
                // Only the first resolved address is tried. An empty address list throws and is
                // reported as null.
                return Detect(iph.AddressList[0], networkCredential, messageCallback);
            }
            catch (Exception ex)
            {
                Logger.Info($"Unable to locate IP address from host name, cannot detect via ssh - {ex}");
                return null;
            }
        }
    }
}
