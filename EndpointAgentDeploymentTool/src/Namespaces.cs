// A namespace that a file of the application imports without using a type of it; it needs one
// type to exist for its using directive to compile.

namespace DrameRex.Business.TenantsAndModules
{
    internal static class NamespaceMarker { }
}
