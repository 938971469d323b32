/*
 * Checks whether a machine is online by sending a NetBIOS node status request over UDP to each of
 * its addresses and waiting briefly for a reply. The first address that answers marks the machine
 * online. The reply is split into name entries, from which the computer name, group name and MAC
 * address are taken. These values only fill fields of the machine that are still empty.
 */
using DrameRex.Domain;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using Common.Logging;

namespace DrameRex.Business.Probing
{
    public class UdpProbingTechnique : IActiveProbingTechnique
    {
        private static readonly ILog Logger = LogManager.GetLogger("UdpProbingTechnique");

        // Byte Array containing a NetBIOS node status request, answered with the name table and adapter address of the machine
        private static readonly byte[] nodeStatusRequest = {
                       0x00, 0x00, 0x00, 0x10, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00,
                       0x00, 0x20, 0x43, 0x4b, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41,
                       0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41,
                       0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41,
                       0x41, 0x00, 0x00, 0x21, 0x00, 0x01
                   };

        /// <summary>
        /// The NetBIOS name service port that the node status request is sent to.
        /// </summary>
        private readonly int OnlinePort = 137;

        /// <summary>
        /// Any reply of at least one byte counts as success, even if parsing finds nothing. The
        /// socket is IPv4 only and waits 500 ms for a reply; a timeout or any other socket or
        /// parsing error is swallowed and reported as false, with bmi set to null.
        /// </summary>
        private bool Probe(IPAddress ip, int port, out BasicMachineInfo bmi)
        {
            byte[] bytes = new byte[512];
            int dataReceived = 0;

            using (Socket skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                skt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
                IPEndPoint ep = new IPEndPoint(ip, port);
                try
                {
                    skt.SendTo(nodeStatusRequest, nodeStatusRequest.Length, SocketFlags.None, ep);
                    EndPoint senderEP = new IPEndPoint(IPAddress.Any, 0);
                    dataReceived = skt.ReceiveFrom(bytes, ref senderEP);
                    if (dataReceived > 0)
                    {
                        bmi = GetBasicMachineInfo(bytes, dataReceived);
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            bmi = null;
            return false;
        }

        /// <summary>
        /// Splits the reply after a fixed offset into 18-byte entries and transposes them, so
        /// storageArray[x][y] is byte x of entry y. For example, 110 received bytes give (110 - 56)
        /// / 18 = 3 entries, and byte 0 of entry 1 is bytes[57 + 18 + 0] = bytes[75]. Trailing
        /// bytes that do not fill a whole entry are ignored.
        /// </summary>
        private BasicMachineInfo GetBasicMachineInfo(byte[] bytes, int receivedData)
        {
            byte[][] storageArray = new byte[18][];
            int macEntryIndex = 0;
            string computerName = string.Empty;
            string domain = string.Empty;
            string mac = string.Empty;
            if (receivedData > 0)
            {
                for (int x = 0; x < 18; x++)
                {
                    storageArray[x] = new byte[(receivedData - 56) / 18];
                    for (int y = 0; y < (receivedData - 56) / 18; y++)
                    {
                        storageArray[x][y] = bytes[57 + (18 * y) + x];
                    }
                }
                // In each entry, byte 15 must be zero, and byte 16 then decides whether the first
                // 15 bytes are read as the computer name or as the group name. A later matching
                // entry overwrites an earlier one.
                for (int i = 0; i < (receivedData - 56) / 18; i++)
                {

                    try
                    {

                        // Convert.ToString(b, 16) gives lowercase hex without leading zeros, so
                        // "0" means a zero byte and "44" means 0x44.
                        if (Convert.ToString(storageArray[15][i], 16) == "0")
                        {
                            if (Convert.ToString(storageArray[16][i], 16) == "4" || Convert.ToString(storageArray[16][i], 16) == "44")
                            {
                                byte[] c = new byte[15];
                                for (int j = 0; j < 15; j++)
                                {
                                    c[j] = storageArray[j][i];
                                }
                                // Encoding.Default depends on the runtime and the system, and Trim
                                // drops surrounding whitespace.
                                computerName = Encoding.Default.GetString(c).Trim();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("An exception occurred while getting machine information {0}", e));
                    }

                    try
                    {
                        //Second, we need to get group name as below
                        if (Convert.ToString(storageArray[15][i], 16) == "0")
                        {
                            //The "GROUP" name when HEX name field code equals "84" or "C4"
                            if (Convert.ToString(storageArray[16][i], 16) == "84" || Convert.ToString(storageArray[16][i], 16).ToUpper(CultureInfo.CurrentCulture) == "C4")
                            {
                                byte[] c = new byte[15];
                                for (int j = 0; j < 15; j++)
                                {
                                    c[j] = storageArray[j][i];
                                }
                                domain = Encoding.Default.GetString(c).Trim();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("An exception occurred while getting machine information {0}", e));
                    }
                    finally
                    {
                        // The MAC check sits in finally so it still runs after a failed name
                        // extraction. The first entry whose bytes 15, 16 and 17 are all zero
                        // supplies the MAC from its bytes 0 to 5, formatted like
                        // "0A-1B-2C-3D-4E-5F".
                        if (Convert.ToString(storageArray[15][i], 16) == "0")
                        {
                            if ((Convert.ToString(storageArray[16][i], 16) == "0") && Convert.ToString(storageArray[17][i], 16) == "0")
                            {
                                macEntryIndex = i;
                                for (int s = 0; s < 6; s++)
                                {
                                    if (s < 5)
                                    {
                                        mac = mac + (Convert.ToString(storageArray[s][macEntryIndex], 16).PadLeft(2, '0').ToUpper(CultureInfo.CurrentCulture) + "-");
                                    }
                                    if (s == 5)
                                    {
                                        mac = mac + (Convert.ToString(storageArray[s][macEntryIndex], 16).PadLeft(2, '0').ToUpper(CultureInfo.CurrentCulture));
                                    }
                                }
                                // Setting i to the entry count ends the outer loop, so entries
                                // after the MAC entry are not read for names.
                                i = (receivedData - 56) / 18;
                            }
                        }
                    }
                }
            }

            return new BasicMachineInfo { Mac = mac, ComputerName = computerName, Domain = domain };
        }

        /// <summary>
        /// Addresses are tried in order, and the first one that answers marks the machine online,
        /// fills its empty details and ends the probe with true. If no address replies, the result
        /// is false and KnownToBeOnline is left unchanged.
        /// </summary>
        public Task<bool> Probe(ITargetMachine machine, CancellationToken cancelToken)
        {
            bool result = false;
            if (machine.IPAddresses.Any())
            {
                foreach (IPAddress ip in machine.IPAddresses)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    BasicMachineInfo bmi = null;
                    if (Probe(ip, OnlinePort, out bmi))
                    {
                        machine.KnownToBeOnline = true;
                        SetBasicMachineInfo(machine, bmi);
                        return Task.FromResult(true);
                    }
                }
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Only fills fields that are still empty, so values from other probes are never
        /// overwritten, and an all-zero MAC is not stored.
        /// </summary>
        private static void SetBasicMachineInfo(ITargetMachine machine, BasicMachineInfo bmi)
        {
            if (bmi != null)
            {
                if (string.IsNullOrEmpty(machine.Domain) && !string.IsNullOrEmpty(bmi.Domain))
                {
                    machine.Domain = bmi.Domain;
                }
                if (string.IsNullOrEmpty(machine.HostName) && !string.IsNullOrEmpty(bmi.ComputerName))
                {
                    machine.HostName = bmi.ComputerName;
                }
                if (string.IsNullOrEmpty(machine.MacAddress) && !string.IsNullOrEmpty(bmi.Mac) && bmi.Mac != "00-00-00-00-00-00")
                {
                    machine.MacAddress = bmi.Mac;
                }
            }
        }
    }
}
