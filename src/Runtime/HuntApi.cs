/*
 * Reads the registered plugin's current snapshot, or null when no plugin is set.
 */
namespace HuntMod.Runtime
{
    public static partial class HuntApi
    {
        public static HuntMod.Core.HuntSnapshot Current => Plugin?.Current;
    }
}
