// Namespaces that files of the program import without using a type of them; each needs one type
// to exist for its using directive to compile.

namespace DrameRex.Domain.Probes
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Domain.Helpers
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Domain.Beacon
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Domain.Authentication
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Authentication
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Core.Domain
{
    internal static class NamespaceMarker { }
}

namespace DrameRex.Remotely.Core
{
    internal static class NamespaceMarker { }
}
