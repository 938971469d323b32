/*
 * Carries the computer name, domain and MAC address decoded from a NetBIOS reply.
 */
namespace DrameRex.Business.Probing
{
    public class BasicMachineInfo
    {
        public string ComputerName { get; set; }
        public string Domain { get; set; }
        public string Mac { get; set; }
    }
}
