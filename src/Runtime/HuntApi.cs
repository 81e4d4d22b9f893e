using System;

namespace HuntMod.Runtime
{
    public static class HuntApi
    {
        internal static HuntPlugin Plugin;
        /// <summary>
        /// Null when no plugin is registered or no snapshot has arrived yet.
        /// </summary>
        public static HuntMod.Core.HuntSnapshot Current => Plugin?.Current;
        public static event Action<HuntMod.Core.HuntSnapshot> StateChanged;
        internal static void Publish(HuntMod.Core.HuntSnapshot s) { if (StateChanged != null) StateChanged(s); }
    }
}
