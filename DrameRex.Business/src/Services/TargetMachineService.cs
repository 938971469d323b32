using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DrameRex.Business.Services
{
    #region Target machine service ===================================================================================
    /// <summary>
    /// Answers questions about a target machine that depend on this machine.
    /// </summary>
    public class TargetMachineService
    {
        /// <summary>
        /// True when address is a loopback address or one assigned to a network interface of
        /// this machine. Text that is not an IP address gives false.
        /// </summary>
        public bool IsLocalAddress(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
            {
                return false;
            }

            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(ip));
        }
    }
    #endregion
}
