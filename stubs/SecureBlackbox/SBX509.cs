// Stand-in for the commercial SecureBlackbox library (no registry serves it): SshCommunication
// imports this namespace and uses nothing from it.
namespace SBX509
{
    internal static class NamespaceHolder
    {
    }
}
