// Small replacement for the CitiesHarmony.API package, which no registry here serves: Harmony counts as
// installed when its assembly, 0Harmony, loads. Written from the mod's calls, not from the package.
using System;
using System.Reflection;

namespace CitiesHarmony.API
{
    public static class HarmonyHelper
    {
        public static bool IsHarmonyInstalled
        {
            get
            {
                try
                {
                    return Assembly.Load("0Harmony") != null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static void DoOnHarmonyReady(Action action)
        {
            if (IsHarmonyInstalled) action();
        }
    }
}
