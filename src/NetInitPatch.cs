using ColossalFramework;
namespace MetroTrainThroughMod { public static class NetInitPatch { public static void Postfix(NetInfo __instance) { ThroughHelper.ApplyToNetInfo(__instance); } } }
