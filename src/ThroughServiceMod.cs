/*
 * Lets train and metro track networks join and share traffic by combining Harmony patches with
 * direct edits to loaded prefabs. Once Harmony is ready, Patcher hooks connection checks, node
 * flag updates, the network and transport tools, lane type checks, train simulation and path
 * finding. After a level loads, ThroughHelper records each rail prefab's original connection
 * class, opens metro lanes to trains and gives metro stations the Train transport as a secondary
 * type. The tool patches swap connection classes for the length of each tool call and restore them
 * from that record. ThroughServiceThreading repeats the prefab pass on the first simulation tick
 * after loading, queues updates for rail segments and nodes, and updates transport lines on the
 * third tick.
 */
using ColossalFramework;
using CitiesHarmony.API;
using HarmonyLib;
using ICities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MetroTrainThroughMod
{
    // =======================================================================
    // МЕТАДАННЫЕ МОДА
    // =======================================================================
    public class ModInfo : IUserMod
    {
        public string Name { get { return "Metro-Train Through Service"; } }
        public string Description { get { return "Enables direct track connections and through-service operations between Train and Metro networks (MOM compatible)."; } }

        /// <summary>
        /// PatchAll is handed to CitiesHarmony's HarmonyHelper, which runs it once Harmony is
        /// available, so the patches may be applied after OnEnabled has returned.
        /// </summary>
        public void OnEnabled()
        {
            HarmonyHelper.DoOnHarmonyReady(() => Patcher.PatchAll());
        }

        public void OnDisabled()
        {
            // UnpatchAll is attempted only when Harmony is installed, since PatchAll cannot have
            // run without it.
            if (HarmonyHelper.IsHarmonyInstalled)
                Patcher.UnpatchAll();
        }
    }

    // =======================================================================
    // ПАТЧЕР ГАРМОНИИ И КАРТА ПРЯМЫХ ССЫЛОК
    // =======================================================================
    public static class Patcher
    {
        /// <summary>
        /// Shared by PatchAll and UnpatchAll; UnpatchAll removes only the patches registered under
        /// this id.
        /// </summary>
        private const string HarmonyId = "com.throughservice.metrotrain";
        /// <summary>
        /// Set before any patch is attempted, so a second PatchAll call returns at once even if
        /// some patch groups failed and were only logged.
        /// </summary>
        private static bool patched = false;

        /// <summary>
        /// Each patch group sits in its own try block, so an exception in one group is logged and
        /// the following groups are still applied; the closing log line is written in every case.
        /// </summary>
        public static void PatchAll()
        {
            if (patched) return;
            patched = true;

            var harmony = new Harmony(HarmonyId);

            // Патч гибкой проверки совместимости лежней: NetAI.CanConnectTo
            var canConnectPrefix = new HarmonyMethod(typeof(TrackCanConnectToPatch).GetMethod("Prefix"));
            var otherParam = new Type[] { typeof(NetInfo) };

            // Every loaded assembly is scanned, so CanConnectTo overrides in other mods' NetAI
            // subclasses are patched as well as the game's own.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // An assembly whose types cannot be listed is skipped rather than ending the scan.
                try { types = assembly.GetTypes(); } catch { continue; }

                foreach (var type in types)
                {
                    if (type != null && typeof(NetAI).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        try
                        {
                            // DeclaredOnly returns only a method the type declares itself, so each
                            // override in the hierarchy is found and patched once on its own type
                            // rather than once per inheriting type.
                            var method = type.GetMethod("CanConnectTo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, otherParam, null);
                            if (method != null && method.ReturnType == typeof(bool))
                            {
                                harmony.Patch(method, prefix: canConnectPrefix);
                            }
                        }
                        catch { }
                    }
                }
            }

            // Патч TrainTrackBaseAI.UpdateNodeFlags (флаги изгиба / развязки узла)
            try
            {
                // AccessTools.Method returns null when no such method exists, and in that case no
                // postfix is added.
                var updateNodeFlagsMethod = AccessTools.Method(typeof(TrainTrackBaseAI), "UpdateNodeFlags");
                if (updateNodeFlagsMethod != null)
                {
                    harmony.Patch(updateNodeFlagsMethod, postfix: new HarmonyMethod(typeof(TrackNodeFlagsPatch).GetMethod("Postfix")));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] UpdateNodeFlags patch error: " + ex);
            }

            // Временная подмена m_connectionClass внутри самого NetTool
            try
            {
                // All three NetTool entry points get the same prefix and finalizer; a Harmony
                // finalizer runs even when the original throws, so a swap made by the prefix is
                // still undone.
                var tools = new[] { "SimulationStep", "OnToolUpdate", "OnToolGUI" };
                var swapPrefix = new HarmonyMethod(typeof(NetToolClassSwapPatch).GetMethod("Prefix"));
                var swapFinalizer = new HarmonyMethod(typeof(NetToolClassSwapPatch).GetMethod("Finalizer"));

                for (int i = 0; i < tools.Length; i++)
                {
                    var m = AccessTools.Method(typeof(NetTool), tools[i]);
                    if (m != null)
                        harmony.Patch(m, prefix: swapPrefix, finalizer: swapFinalizer);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] NetTool patch error: " + ex);
            }

            // Патч TransportTool: на время работы транспортного инструмента (поезд/метро)
            // временно подменяем Connection Class у путей.
            try
            {
                // Same arrangement as the NetTool group, but with TransportToolClassSwapPatch,
                // which keeps its own call count.
                var transportTools = new[] { "SimulationStep", "OnToolUpdate", "OnToolGUI" };
                var transportSwapPrefix = new HarmonyMethod(typeof(TransportToolClassSwapPatch).GetMethod("Prefix"));
                var transportSwapFinalizer = new HarmonyMethod(typeof(TransportToolClassSwapPatch).GetMethod("Finalizer"));

                for (int i = 0; i < transportTools.Length; i++)
                {
                    var m = AccessTools.Method(typeof(TransportTool), transportTools[i]);
                    if (m != null)
                        harmony.Patch(m, prefix: transportSwapPrefix, finalizer: transportSwapFinalizer);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] TransportTool patch error: " + ex);
            }

            // Патч NetInfo.Lane.CheckType Postfix: запросы для поездов принимают полосы метро
            try
            {
                // All CheckType overloads are collected, and their parameter lists decide which
                // postfix each one gets.
                var checkTypeMethods = typeof(NetInfo.Lane).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.Name == "CheckType");

                foreach (var method in checkTypeMethods)
                {
                    var pars = method.GetParameters();
                    // The one- and two-parameter overloads share Postfix, which reads only the
                    // first argument.
                    if ((pars.Length == 1 && pars[0].ParameterType == typeof(VehicleInfo.VehicleType)) ||
                        (pars.Length == 2 && pars[0].ParameterType == typeof(VehicleInfo.VehicleType)))
                    {
                        harmony.Patch(method, postfix: new HarmonyMethod(typeof(LaneCheckTypePatch).GetMethod("Postfix")));
                    }
                    else if (pars.Length == 3 &&
                        pars[0].ParameterType == typeof(VehicleInfo.VehicleType) &&
                        pars[1].ParameterType == typeof(VehicleInfo.VehicleCategoryPart1))
                    {
                        // The three-parameter overload also receives a vehicle category, which
                        // PostfixWithCategory requires to contain ThroughLaneCategory.
                        harmony.Patch(method, postfix: new HarmonyMethod(typeof(LaneCheckTypePatch).GetMethod("PostfixWithCategory")));
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] Lane.CheckType patch error: " + ex);
            }

            // Патч TrainAI.SimulationStep: обрабатывает ещё не обработанные сегменты
            // на пути ведущего вагона и у его целевого узла.
            try
            {
                // Only the SimulationStep(ushort, ref Vehicle, Vector3) overload is patched; its
                // prefix binds the first two arguments by position as __0 and __1.
                var simStepMethod = AccessTools.Method(typeof(TrainAI), "SimulationStep", new Type[] { typeof(ushort), typeof(Vehicle).MakeByRefType(), typeof(UnityEngine.Vector3) });
                if (simStepMethod != null)
                {
                    harmony.Patch(simStepMethod, prefix: new HarmonyMethod(typeof(TrainSimulationStepPatch).GetMethod("Prefix")));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] TrainAI.SimulationStep patch error: " + ex);
            }

            try
            {
                // StartPathFind overloads declared directly on TrainAI and PassengerTrainAI are
                // wrapped, so FindPathPosition calls made on the same thread while they run see
                // TrainPathFindScope.IsActive as true.
                var scopePrefix = new HarmonyMethod(typeof(TrainPathFindScope).GetMethod("Prefix"));
                var scopeFinalizer = new HarmonyMethod(typeof(TrainPathFindScope).GetMethod("Finalizer"));
                var patchTypes = new Type[] { typeof(TrainAI), typeof(PassengerTrainAI) };

                foreach (var type in patchTypes)
                {
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < methods.Length; i++)
                    {
                        if (methods[i].Name != "StartPathFind") continue;
                        harmony.Patch(methods[i], prefix: scopePrefix, finalizer: scopeFinalizer);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] StartPathFind scope patch error: " + ex);
            }

            try
            {
                // Each FindPathPosition overload gets one prefix per recognised parameter, matched
                // by exact name and type, so an overload with all three parameters receives all
                // three prefixes; Harmony binds each prefix's ref argument by that name.
                var allowUndergroundPrefix = new HarmonyMethod(typeof(FindPathPositionScopePatch).GetMethod("PrefixAllowUnderground"));
                var undergroundTargetPrefix = new HarmonyMethod(typeof(FindPathPositionScopePatch).GetMethod("PrefixUndergroundTarget"));
                var subServicePrefix = new HarmonyMethod(typeof(FindPathPositionScopePatch).GetMethod("PrefixSubService"));
                var pathOverloads = typeof(PathManager).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                for (int i = 0; i < pathOverloads.Length; i++)
                {
                    if (pathOverloads[i].Name != "FindPathPosition") continue;

                    var parameters = pathOverloads[i].GetParameters();
                    bool hasAllowUnderground = false;
                    bool hasUndergroundTarget = false;
                    bool hasSubService = false;
                    for (int p = 0; p < parameters.Length; p++)
                    {
                        // Out parameters are excluded because the prefixes rewrite the value
                        // passed in.
                        if (parameters[p].ParameterType == typeof(bool) && !parameters[p].IsOut)
                        {
                            if (parameters[p].Name == "allowUnderground") hasAllowUnderground = true;
                            else if (parameters[p].Name == "undergroundTarget") hasUndergroundTarget = true;
                        }
                        else if (parameters[p].ParameterType == typeof(ItemClass.SubService) && !parameters[p].IsOut && parameters[p].Name == "subService")
                        {
                            hasSubService = true;
                        }
                    }

                    if (hasAllowUnderground)
                        harmony.Patch(pathOverloads[i], prefix: allowUndergroundPrefix);
                    if (hasUndergroundTarget)
                        harmony.Patch(pathOverloads[i], prefix: undergroundTargetPrefix);
                    if (hasSubService)
                        harmony.Patch(pathOverloads[i], prefix: subServicePrefix);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[MetroTrainThroughMod] FindPathPosition patch error: " + ex);
            }

            UnityEngine.Debug.Log("[MetroTrainThroughMod] Harmony patches applied successfully.");
        }

        /// <summary>
        /// A fresh Harmony instance is enough here, because UnpatchAll(HarmonyId) picks out patches
        /// by owner id rather than by instance.
        /// </summary>
        public static void UnpatchAll()
        {
            if (!patched) return;
            var harmony = new Harmony(HarmonyId);
            harmony.UnpatchAll(HarmonyId);
            patched = false;
        }
    }

    // =======================================================================
    // ПАТЧИ ИНСТРУМЕНТОВ (Временно подменяют m_connectionClass инструменту)
    // =======================================================================
    public static class NetToolClassSwapPatch
    {
        /// <summary>
        /// Counts tool calls that are in progress for a train or metro prefab. Only the call that
        /// raises it to 1 swaps, and only the call that brings it back to 0 restores. Example:
        /// SimulationStep enters (1, swap), OnToolUpdate enters (2, no swap), SimulationStep exits
        /// (1, nothing), OnToolUpdate exits (0, restore).
        /// </summary>
        private static int depth;
        // The simulation thread and the main thread call the tool at the same time, so the count
        // changes together with the swap or restore under this lock.
        private static readonly object sync = new object();

        /// <summary>
        /// __state tells the finalizer whether this call raised depth, so calls for prefabs of any
        /// other subservice never lower it.
        /// </summary>
        public static void Prefix(NetTool __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance.m_prefab == null || __instance.m_prefab.m_class == null) return;

            ItemClass.SubService subService = __instance.m_prefab.m_class.m_subService;
            if (subService == ItemClass.SubService.PublicTransportTrain || subService == ItemClass.SubService.PublicTransportMetro)
            {
                lock (sync)
                {
                    depth++;
                    if (depth == 1)
                    {
                        // The target is the selected prefab's recorded original class, or its
                        // current connection class and then its class when it was never recorded,
                        // so a class already swapped in is not passed on.
                        ItemClass originalClass = ThroughHelper.GetOriginalConnectionClass(__instance.m_prefab);
                        if (originalClass != null)
                        {
                            ThroughHelper.SwapOppositeRailConnectionClass(subService, originalClass);
                        }
                    }
                }
                // Set even when no swap took place, because depth was still raised and the
                // finalizer must lower it again.
                __state = true;
            }
        }

        public static void Finalizer(bool __state)
        {
            if (__state)
            {
                lock (sync)
                {
                    depth--;
                    if (depth <= 0)
                    {
                        depth = 0;
                        // Restores every recorded rail prefab, including any changed by
                        // TransportToolClassSwapPatch.
                        ThroughHelper.RestoreAllRailConnectionClasses();
                    }
                }
            }
        }
    }

    public static class TransportToolClassSwapPatch
    {
        /// <summary>
        /// A counter and lock apart from NetToolClassSwapPatch's, so the two tools count their
        /// calls separately while both restore through RestoreAllRailConnectionClasses.
        /// </summary>
        private static int depth;
        private static readonly object sync = new object();

        // Temporarily swaps the rail connection classes while the Transport Tool is used
        // with a train or metro prefab; the finalizer restores the originals.
        public static void Prefix(TransportTool __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance.m_prefab == null || __instance.m_prefab.m_class == null) return;

            ItemClass.SubService subService = __instance.m_prefab.m_class.m_subService;
            if (subService == ItemClass.SubService.PublicTransportTrain || subService == ItemClass.SubService.PublicTransportMetro)
            {
                lock (sync)
                {
                    depth++;
                    if (depth == 1)
                    {
                        // Unlike the NetTool swap, the target class here depends only on the
                        // tool's subservice and not on the selected prefab's own class.
                        ThroughHelper.SwapRailConnectionClassForTransportTool(subService);
                    }
                }
                __state = true;
            }
        }

        public static void Finalizer(bool __state)
        {
            if (__state)
            {
                lock (sync)
                {
                    depth--;
                    if (depth <= 0)
                    {
                        depth = 0;
                        ThroughHelper.RestoreAllRailConnectionClasses();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Marks, per thread, that a train StartPathFind call is running; a counter rather than a flag
    /// keeps IsActive true until the outermost of nested calls returns or throws.
    /// </summary>
    public static class TrainPathFindScope
    {
        /// <summary>
        /// ThreadStatic keeps a train search on one thread from widening the FindPathPosition
        /// lookups made at the same time on another thread.
        /// </summary>
        [ThreadStatic] private static int depth;

        public static bool IsActive { get { return depth > 0; } }

        public static void Prefix()
        {
            depth++;
        }

        public static void Finalizer()
        {
            // The check keeps depth at zero or above, so an unmatched Finalizer cannot leave a
            // later scope reporting inactive.
            if (depth > 0) depth--;
        }
    }

    /// <summary>
    /// These prefixes change FindPathPosition arguments only while TrainPathFindScope is active on
    /// the calling thread, so lookups made for other vehicles keep the values they asked for.
    /// </summary>
    public static class FindPathPositionScopePatch
    {
        /// <summary>
        /// Forces allowUnderground on, so underground segments also count as candidate positions
        /// for a train path.
        /// </summary>
        public static void PrefixAllowUnderground(ref bool allowUnderground)
        {
            if (TrainPathFindScope.IsActive)
                allowUnderground = true;
        }

        public static void PrefixUndergroundTarget(ref bool undergroundTarget)
        {
            if (TrainPathFindScope.IsActive)
                undergroundTarget = true;
        }

        /// <summary>
        /// Example: a train search passing PublicTransportTrain gets None, while one passing
        /// PublicTransportMetro or any other subservice is left unchanged.
        /// </summary>
        public static void PrefixSubService(ref ItemClass.SubService subService)
        {
            // During train path finding, do not restrict position lookups to train tracks
            if (TrainPathFindScope.IsActive && subService == ItemClass.SubService.PublicTransportTrain)
                subService = ItemClass.SubService.None;
        }
    }

    // =======================================================================
    // ПАТЧИ ДВИЖЕНИЯ, РЕСУРСА И МАГНИТА (Pathfinding & Snapping)
    // =======================================================================
    public static class TrainSimulationStepPatch
    {
        /// <summary>
        /// __0 is the vehicle id and __1 the vehicle. Only a car whose m_leadingVehicle is 0 is
        /// handled, so the work is done once per train and not once per car.
        /// </summary>
        public static void Prefix(ushort __0, ref Vehicle __1)
        {
            if (__0 == 0 || __1.m_leadingVehicle != 0) return;

            // Make sure every segment on the current path has been processed
            uint path = __1.m_path;
            // Path ids of 0 or at least 262144 are skipped before the path unit buffer is indexed;
            // segment ids are checked the same way below.
            if (path != 0 && path < 262144)
            {
                PathUnit pathUnit = Singleton<PathManager>.instance.m_pathUnits.m_buffer[path];
                int count = pathUnit.m_positionCount;
                // Only the positions stored in this one path unit are scanned; the units linked
                // after it are not visited.
                for (int i = 0; i < count; i++)
                {
                    PathUnit.Position pos;
                    if (pathUnit.GetPosition(i, out pos) && pos.m_segment != 0 && pos.m_segment < 36864)
                    {
                        NetInfo netInfo = Singleton<NetManager>.instance.m_segments.m_buffer[pos.m_segment].Info;
                        // After the first visit the check is cheap: ApplyToNetInfo adds every
                        // prefab with a class and lanes to processedNetInfos, rail or not, so each
                        // one is handled at most once until ApplyToAllPrefabs clears the set.
                        if (netInfo != null && !ThroughHelper.IsProcessedNetInfo(netInfo))
                        {
                            ThroughHelper.ApplyToNetInfo(netInfo);
                        }
                    }
                }
            }

            // Also consider the current target building node and its segments
            ushort targetBuilding = __1.m_targetBuilding;
            if (targetBuilding != 0 && targetBuilding < 32768)
            {
                NetNode node = Singleton<NetManager>.instance.m_nodes.m_buffer[targetBuilding];
                // A node has eight segment slots, and an empty slot returns 0.
                for (int s = 0; s < 8; s++)
                {
                    ushort segmentId = node.GetSegment(s);
                    if (segmentId != 0)
                    {
                        NetInfo netInfo = Singleton<NetManager>.instance.m_segments.m_buffer[segmentId].Info;
                        if (netInfo != null && !ThroughHelper.IsProcessedNetInfo(netInfo))
                        {
                            ThroughHelper.ApplyToNetInfo(netInfo);
                        }
                    }
                }
            }
        }
    }

    public static class LaneCheckTypePatch
    {
        /// <summary>
        /// Only a false result is changed: a query with the Train flag is accepted on any lane
        /// whose vehicle type has Metro. Example: CheckType(Train) on a Metro lane is false from
        /// the original and true after this postfix; CheckType(Car) on the same lane stays false.
        /// </summary>
        public static void Postfix(NetInfo.Lane __instance, VehicleInfo.VehicleType __0, ref bool __result)
        {
            if (__result || __instance == null) return;
            if ((__0 & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None &&
                (__instance.m_vehicleType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None)
            {
                __result = true;
            }
        }

        /// <summary>
        /// Same as Postfix, but the query's category must also include ThroughLaneCategory, which
        /// ApplyToNetInfo adds to the metro lanes it opens to trains.
        /// </summary>
        public static void PostfixWithCategory(NetInfo.Lane __instance, VehicleInfo.VehicleType __0, VehicleInfo.VehicleCategoryPart1 __1, ref bool __result)
        {
            if (__result || __instance == null) return;
            // Example: a Train query whose category lacks the ThroughLaneCategory bit stays false,
            // even on a Metro lane.
            if ((__0 & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None &&
                (__instance.m_vehicleType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None &&
                (__1 & ThroughHelper.ThroughLaneCategory) != VehicleInfo.VehicleCategoryPart1.None)
            {
                __result = true;
            }
        }
    }

    public static class TrackCanConnectToPatch
    {
        /// <summary>
        /// Returning false skips the original CanConnectTo. Any pair where both prefabs are train
        /// or metro track, in either order and including train with train, is declared connectable;
        /// every other pair, or one with a null info or class, goes on to the original check.
        /// </summary>
        public static bool Prefix(NetAI __instance, NetInfo other, ref bool __result)
        {
            if (__instance != null && __instance.m_info != null && other != null && __instance.m_info.m_class != null && other.m_class != null)
            {
                ItemClass.SubService mySub = __instance.m_info.m_class.m_subService;
                ItemClass.SubService otherSub = other.m_class.m_subService;

                bool isMineTrack = (mySub == ItemClass.SubService.PublicTransportTrain || mySub == ItemClass.SubService.PublicTransportMetro);
                bool isOtherTrack = (otherSub == ItemClass.SubService.PublicTransportTrain || otherSub == ItemClass.SubService.PublicTransportMetro);

                if (isMineTrack && isOtherTrack)
                {
                    __result = true;
                    return false; // Skip original method
                }
            }
            return true; // Proceed to original implementation
        }
    }

    public static class TrackNodeFlagsPatch
    {
        /// <summary>
        /// Runs after the original has set the node flags, and changes only a node that still has
        /// End while two or more train or metro segments are attached. Example: one train and one
        /// metro segment give count 2, so End is swapped for Bend; three rail segments give
        /// Junction. Segments of other subservices are not counted.
        /// </summary>
        public static void Postfix(ushort nodeID, ref NetNode data)
        {
            int count = 0;
            NetManager net = Singleton<NetManager>.instance;
            for (int i = 0; i < 8; i++)
            {
                ushort seg = data.GetSegment(i);
                if (seg != 0)
                {
                    NetInfo info = net.m_segments.m_buffer[seg].Info;
                    // Segments with no info or class are left out of the count instead of ending
                    // the loop.
                    if (info == null || info.m_class == null) continue;

                    if (info.m_class.m_subService == ItemClass.SubService.PublicTransportTrain ||
                        info.m_class.m_subService == ItemClass.SubService.PublicTransportMetro)
                    {
                        count++;
                    }
                }
            }

            if (count >= 2 && (data.m_flags & NetNode.Flags.End) != NetNode.Flags.None)
            {
                data.m_flags &= ~NetNode.Flags.End;
                if (count == 2)
                {
                    // Exactly 2 track segments: a bend
                    data.m_flags |= NetNode.Flags.Bend;
                }
                else
                {
                    // 3 or more track segments: a junction
                    data.m_flags |= NetNode.Flags.Junction;
                }
            }
        }
    }

    // =======================================================================
    // ПОМОЩНИК ТОПОЛОГИИ И СОСТАВ ССЫЛОК
    // =======================================================================
    public static class ThroughHelper
    {
        /// <summary>
        /// Category bit that ApplyToNetInfo adds to lanes opened for trains and that
        /// PostfixWithCategory looks for in a query.
        /// </summary>
        public const VehicleInfo.VehicleCategoryPart1 ThroughLaneCategory = (VehicleInfo.VehicleCategoryPart1)65536;
        /// <summary>
        /// A prefab's connect groups are tested against TrackConnectGroups, and
        /// ThroughConnectGroups is added only when none of those bits are set.
        /// </summary>
        private const NetInfo.ConnectGroup TrackConnectGroups = (NetInfo.ConnectGroup)131136;
        private const NetInfo.ConnectGroup ThroughConnectGroups = (NetInfo.ConnectGroup)2224;

        /// <summary>
        /// Cached once per pass; ApplyToAllPrefabs resets both, and they are filled lazily from the
        /// loaded "Train Track" and "Metro Track" prefabs.
        /// </summary>
        private static ItemClass trainConnectionClass = null;
        private static ItemClass metroConnectionClass = null;
        /// <summary>
        /// Holds each rail prefab's connection class as first recorded by ApplyToNetInfo. It is
        /// both the set of prefabs that every swap walks over and the source of every restore;
        /// entries are never removed, so later passes keep the first value recorded.
        /// </summary>
        private static readonly Dictionary<NetInfo, ItemClass> originalConnectionClasses = new Dictionary<NetInfo, ItemClass>();
        /// <summary>
        /// Prefabs ApplyToNetInfo has already seen, rail or not; TrainSimulationStepPatch reads
        /// this to avoid handling the same prefab again.
        /// </summary>
        private static readonly HashSet<NetInfo> processedNetInfos = new HashSet<NetInfo>();

        public static bool IsProcessedNetInfo(NetInfo info)
        {
            return processedNetInfos.Contains(info);
        }

        public static ItemClass GetTrainConnectionClass()
        {
            // The original class is read rather than the current one, so a first call made while a
            // swap is in effect still caches the unswapped class; if the prefab is not loaded,
            // null is returned and the lookup is tried again on the next call.
            if (trainConnectionClass != null) return trainConnectionClass;
            NetInfo trainInfo = PrefabCollection<NetInfo>.FindLoaded("Train Track");
            if (trainInfo != null)
            {
                trainConnectionClass = GetOriginalConnectionClass(trainInfo);
            }
            return trainConnectionClass;
        }

        public static ItemClass GetMetroConnectionClass()
        {
            if (metroConnectionClass != null) return metroConnectionClass;
            NetInfo metroInfo = PrefabCollection<NetInfo>.FindLoaded("Metro Track");
            if (metroInfo != null)
            {
                metroConnectionClass = GetOriginalConnectionClass(metroInfo);
            }
            return metroConnectionClass;
        }

        /// <summary>
        /// Prefers the recorded original, then the current m_connectionClass, then m_class; the
        /// result is null for a null info or when both fields are null.
        /// </summary>
        public static ItemClass GetOriginalConnectionClass(NetInfo info)
        {
            if (info == null) return null;
            ItemClass orig;
            if (originalConnectionClasses.TryGetValue(info, out orig) && orig != null)
            {
                return orig;
            }
            return info.m_connectionClass != null ? info.m_connectionClass : info.m_class;
        }

        /// <summary>
        /// Each recorded rail prefab of the other subservice whose original class is on the same
        /// layer as targetClass takes targetClass as its connection class. Example: with a train
        /// prefab selected and its class as target, metro tracks on that layer take the train
        /// class, and train tracks are left unchanged.
        /// </summary>
        public static void SwapOppositeRailConnectionClass(ItemClass.SubService selectedSubService, ItemClass targetClass)
        {
            if (targetClass == null) return;
            foreach (var pair in originalConnectionClasses)
            {
                if (pair.Key == null || pair.Key.m_class == null || pair.Value == null) continue;

                if (pair.Key.m_class.m_subService != selectedSubService)
                {
                    if (pair.Value.m_layer == targetClass.m_layer)
                    {
                        pair.Key.m_connectionClass = targetClass;
                    }
                }
            }
        }

        /// <summary>
        /// With the train tool every recorded rail takes the train connection class; with the metro
        /// tool only train-subservice rails take the metro class. Other subservices, or a class
        /// that cannot be found, change nothing.
        /// </summary>
        public static void SwapRailConnectionClassForTransportTool(ItemClass.SubService toolSubService)
        {
            if (toolSubService == ItemClass.SubService.PublicTransportTrain)
            {
                ItemClass trainClass = GetTrainConnectionClass();
                if (trainClass == null) return;

                foreach (var pair in originalConnectionClasses)
                {
                    if (pair.Key != null)
                    {
                        // All rails accept train placement in Transport Tool context
                        pair.Key.m_connectionClass = trainClass;
                    }
                }
            }
            else if (toolSubService == ItemClass.SubService.PublicTransportMetro)
            {
                ItemClass metroClass = GetMetroConnectionClass();
                if (metroClass == null) return;

                foreach (var pair in originalConnectionClasses)
                {
                    // When using metro tool, switch ONLY train tracks to the metro connection class
                    if (pair.Key != null && pair.Key.m_class != null && pair.Key.m_class.m_subService == ItemClass.SubService.PublicTransportTrain)
                    {
                        pair.Key.m_connectionClass = metroClass;
                    }
                }
            }
        }

        /// <summary>
        /// Puts back the recorded originals; this covers every prefab either tool patch changed,
        /// since both swap only recorded prefabs.
        /// </summary>
        public static void RestoreAllRailConnectionClasses()
        {
            foreach (var pair in originalConnectionClasses)
            {
                if (pair.Key != null && pair.Value != null)
                {
                    pair.Key.m_connectionClass = pair.Value;
                }
            }
        }

        /// <summary>
        /// Resets the processed set and the cached classes, then processes every loaded network
        /// prefab and gives metro station AIs, including those of sub-buildings, the Train
        /// transport as secondary. When no "Train" TransportInfo is loaded it returns after the
        /// reset, before any prefab is touched.
        /// </summary>
        public static void ApplyToAllPrefabs()
        {
            processedNetInfos.Clear();
            trainConnectionClass = null;
            metroConnectionClass = null;

            TransportInfo trainInfo = PrefabCollection<TransportInfo>.FindLoaded("Train");
            if (trainInfo == null) return;

            int netCount = PrefabCollection<NetInfo>.LoadedCount();
            for (int i = 0; i < netCount; i++)
            {
                NetInfo info = PrefabCollection<NetInfo>.GetLoaded((uint)i);
                // GetLoaded may return null; ApplyToNetInfo returns at once for a null prefab.
                ApplyToNetInfo(info);
            }

            int buildingCount = PrefabCollection<BuildingInfo>.LoadedCount();
            for (int i = 0; i < buildingCount; i++)
            {
                BuildingInfo building = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
                if (building == null) continue;

                ApplyToStationAI(building.m_buildingAI as TransportStationAI, trainInfo);

                if (building.m_subBuildings != null)
                {
                    for (int s = 0; s < building.m_subBuildings.Length; s++)
                    {
                        BuildingInfo subBuilding = building.m_subBuildings[s].m_buildingInfo;
                        if (subBuilding != null)
                        {
                            ApplyToStationAI(subBuilding.m_buildingAI as TransportStationAI, trainInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The prefab is marked processed before the subservice check, so prefabs that are not rail
        /// are also passed over by later TrainSimulationStepPatch calls.
        /// </summary>
        public static void ApplyToNetInfo(NetInfo netInfo)
        {
            if (netInfo == null || netInfo.m_class == null || netInfo.m_lanes == null) return;

            processedNetInfos.Add(netInfo);

            // Check if we should even process this prefab
            ItemClass.SubService sub = netInfo.m_class.m_subService;
            if (sub != ItemClass.SubService.PublicTransportTrain && sub != ItemClass.SubService.PublicTransportMetro)
                return;

            // Save original values
            if (!originalConnectionClasses.ContainsKey(netInfo))
            {
                // Recorded only the first time, so a later pass made while a tool swap is in
                // effect cannot record the swapped class as the original.
                originalConnectionClasses[netInfo] = (netInfo.m_connectionClass != null) ? netInfo.m_connectionClass : netInfo.m_class;
            }

            // Patch NetInfo Lane flags
            for (int i = 0; i < netInfo.m_lanes.Length; i++)
            {
                NetInfo.Lane lane = netInfo.m_lanes[i];
                if (lane == null) continue;

                // A lane counts as metro or train if either its vehicle type or its stop type
                // carries that flag.
                bool isMetroLane = (lane.m_vehicleType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None
                                || (lane.m_stopType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None;

                bool isTrainLane = (lane.m_vehicleType & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None
                                || (lane.m_stopType & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None;

                if (isMetroLane)
                {
                    // Train traffic and ThroughLaneCategory are added only where metro vehicles
                    // actually run; a lane with only a metro stop type just gains Train in its
                    // stop type.
                    if ((lane.m_vehicleType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None)
                    {
                        lane.m_vehicleType |= VehicleInfo.VehicleType.Train;
                        lane.m_vehicleCategoryPart1 |= ThroughLaneCategory;
                    }
                    if ((lane.m_stopType & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None)
                    {
                        lane.m_stopType |= VehicleInfo.VehicleType.Train;
                    }

                    // Snap lanes lying close to +/-2 onto exactly +/-2
                    if (Math.Abs(Math.Abs(lane.m_position) - 2f) < 0.35f)
                    {
                        // Example: positions 1.8 and -2.3 become 2 and -2, while 1.6, which is 0.4
                        // away, stays as it is.
                        lane.m_position = (lane.m_position > 0) ? 2f : -2f;
                    }
                }

                // Lanes with stops serve both metro and train vehicles
                if (lane.m_stopType != VehicleInfo.VehicleType.None && (isMetroLane || isTrainLane))
                {
                    // This holds for train lanes too, so a train lane with a stop type also gains
                    // Metro and ThroughLaneCategory.
                    lane.m_vehicleType |= VehicleInfo.VehicleType.Metro | VehicleInfo.VehicleType.Train;
                    lane.m_stopType |= VehicleInfo.VehicleType.Metro | VehicleInfo.VehicleType.Train;
                    lane.m_vehicleCategoryPart1 |= ThroughLaneCategory;
                }
            }

            // Patch NetInfo ConnectGroup so that any other tracks can connect to ours
            if ((netInfo.m_connectGroup & TrackConnectGroups) == NetInfo.ConnectGroup.None
                && netInfo.m_connectGroup != NetInfo.ConnectGroup.None)
            {
                // A prefab with no connect group at all is left unchanged, as is one that already
                // has any of the TrackConnectGroups bits.
                netInfo.m_connectGroup |= ThroughConnectGroups;
            }

        }


        /// <summary>
        /// Changes only a metro station AI that has no secondary transport: trainInfo becomes its
        /// secondary, and a secondary vehicle limit of 0 is set to the primary limit (for example
        /// 10 and 0 give a secondary limit of 10). It returns true when the station was changed; a
        /// second pass finds the secondary already set and returns false.
        /// </summary>
        public static bool ApplyToStationAI(TransportStationAI stationAI, TransportInfo trainInfo)
        {
            if (stationAI == null || stationAI.m_transportInfo == null || trainInfo == null) return false;

            if (stationAI.m_transportInfo.m_transportType == TransportInfo.TransportType.Metro &&
                stationAI.m_secondaryTransportInfo == null)
            {
                stationAI.m_secondaryTransportInfo = trainInfo;
                if (stationAI.m_maxVehicleCount2 == 0)
                {
                    stationAI.m_maxVehicleCount2 = stationAI.m_maxVehicleCount;
                }
                return true;
            }
            return false;
        }
    }

    // =======================================================================
    // ЗАГРУЗЧИК И ТРЕД
    // =======================================================================
    public class ThroughServiceLoader : LoadingExtensionBase
    {
        /// <summary>
        /// Set by OnLevelLoaded and read by ThroughServiceThreading after each simulation tick,
        /// which counts TicksAfterLoad up from zero and clears this flag on the third tick.
        /// </summary>
        public static bool NeedsPostLoadRefresh = false;
        public static int TicksAfterLoad = 0;

        public override void OnLevelLoaded(LoadMode mode)
        {
            base.OnLevelLoaded(mode);
            // Other load modes get neither the prefab pass nor the post-load refresh.
            if (mode == LoadMode.LoadGame || mode == LoadMode.NewGame || mode == LoadMode.NewGameFromScenario)
            {
                // Apply all patching and mappings immediately
                ThroughHelper.ApplyToAllPrefabs();
                NeedsPostLoadRefresh = true;
                TicksAfterLoad = 0;
            }
        }
    }

    public class ThroughServiceThreading : ThreadingExtensionBase
    {
        /// <summary>
        /// Tick 1 repeats the prefab pass and queues updates for rail segments and for nodes
        /// touching a rail segment; tick 2 does nothing; tick 3 updates every created transport
        /// line and ends the refresh.
        /// </summary>
        public override void OnAfterSimulationTick()
        {
            if (!ThroughServiceLoader.NeedsPostLoadRefresh) return;

            ThroughServiceLoader.TicksAfterLoad++;
            if (ThroughServiceLoader.TicksAfterLoad == 1)
            {
                ThroughHelper.ApplyToAllPrefabs();

                // Trigger segment/node updates
                NetManager net = Singleton<NetManager>.instance;
                // Ids start at 1 because id 0 means no segment, as in the other checks in this
                // file; the nodes and lines below are scanned the same way.
                for (ushort s = 1; s < 36864; s++)
                {
                    if ((net.m_segments.m_buffer[s].m_flags & NetSegment.Flags.Created) != NetSegment.Flags.None)
                    {
                        NetInfo info = net.m_segments.m_buffer[s].Info;
                        if (info != null && info.m_class != null &&
                            (info.m_class.m_subService == ItemClass.SubService.PublicTransportMetro ||
                             info.m_class.m_subService == ItemClass.SubService.PublicTransportTrain))
                        {
                            // Only created segments whose prefab is train or metro track are
                            // queued for an update.
                            net.UpdateSegment(s);
                        }
                    }
                }

                for (ushort n = 1; n < 32768; n++)
                {
                    if ((net.m_nodes.m_buffer[n].m_flags & NetNode.Flags.Created) != NetNode.Flags.None)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            ushort seg = net.m_nodes.m_buffer[n].GetSegment(i);
                            if (seg != 0)
                            {
                                NetInfo info = net.m_segments.m_buffer[seg].Info;
                                if (info != null && info.m_class != null &&
                                    (info.m_class.m_subService == ItemClass.SubService.PublicTransportMetro ||
                                     info.m_class.m_subService == ItemClass.SubService.PublicTransportTrain))
                                {
                                    net.UpdateNode(n);
                                    // One rail segment is enough to queue the node, so the slot
                                    // scan stops at the first match.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else if (ThroughServiceLoader.TicksAfterLoad == 3)
            {
                TransportManager tm = Singleton<TransportManager>.instance;
                for (ushort l = 1; l < 256; l++)
                {
                    if ((tm.m_lines.m_buffer[l].m_flags & TransportLine.Flags.Created) != TransportLine.Flags.None)
                    {
                        tm.UpdateLine(l);
                    }
                }
                // Clearing the flag makes later ticks return at once until the next level load
                // sets it again.
                ThroughServiceLoader.NeedsPostLoadRefresh = false;
                UnityEngine.Debug.Log("[MetroTrainThroughMod] Post-load network and transport lines refreshed.");
            }
        }
    }
}
