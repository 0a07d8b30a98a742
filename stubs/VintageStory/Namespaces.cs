// Stand-in for Vintage Story's API: namespaces that the stove's using lines name and of which it calls nothing.
// A namespace only reaches another assembly through a type in it.
namespace Vintagestory.API.Config
{
    internal static class Unused
    {
    }
}

namespace Vintagestory.API.Server
{
    internal static class Unused
    {
    }
}
