using ColossalFramework;
namespace MetroTrainThroughMod { public static class StationInitPatch { public static void Prefix(TransportStationAI __instance) { TransportInfo info = PrefabCollection<TransportInfo>.FindLoaded("Train"); ThroughHelper.ApplyToStationAI(__instance, info); } } }
