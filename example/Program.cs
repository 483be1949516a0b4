// Plays the game's part on the stand-ins in ../stubs: finds the mod in its assembly as the game does,
// enables it, loads a small city, runs the game's tools, AIs and path finding that the mod patches, and
// prints per job what it asked and what came back.
using System.Reflection;
using ColossalFramework;
using HarmonyLib;
using ICities;

// Finds the mod's types as the game would. Create takes the first concrete type that derives from
// the base and throws InvalidOperationException if there is none.
Type[] types = Assembly.Load("MetroTrainThroughMod").GetTypes();
object Create(Type baseType) => Activator.CreateInstance(types.First(t => baseType.IsAssignableFrom(t) && !t.IsAbstract));
var mod = (IUserMod)Create(typeof(IUserMod));
var loading = (LoadingExtensionBase)Create(typeof(LoadingExtensionBase));
var threading = (ThreadingExtensionBase)Create(typeof(ThreadingExtensionBase));
// Counts only methods that still have at least one patch owner. Unpatching can leave a method
// listed with no owners.
int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0);
string Names(List<NetInfo> nets) => string.Join(", ", nets.Select(n => n.name));

// The printed numbers label jobs and do not follow the run order. For example, job 11 runs right
// after job 2.
Console.WriteLine($"1. Mod listing: {mod.Name}: {mod.Description}");
mod.GetType().GetMethod("OnEnabled").Invoke(mod, null);
// The count is taken between the two OnEnabled calls, so the second printed count shows whether
// enabling twice adds patches.
int patched = PatchedMethods();
mod.GetType().GetMethod("OnEnabled").Invoke(mod, null);
Console.WriteLine($"2. Enable: {patched} game methods patched; after a second OnEnabled: {PatchedMethods()}");

// The City must exist before OnLevelLoaded, because the loader works on the loaded prefabs and
// stations that the constructor registers.
var city = new City();
loading.OnLevelLoaded(LoadMode.LoadGame);
NetInfo.Lane stop = city.MetroTrack.m_lanes[0], plain = city.MetroTrack.m_lanes[1];
Console.WriteLine($"11. Level load (LoadGame): Metro Track lanes carry {plain.m_vehicleType} at {plain.m_position}, " +
    $"stop lane stops {stop.m_stopType} at {stop.m_position}, connect group {(int)city.MetroTrack.m_connectGroup}; " +
    $"metro station secondary {city.Station.m_secondaryTransportInfo?.name} x{city.Station.m_maxVehicleCount2}, " +
    $"entrance secondary {city.StationEntrance.m_secondaryTransportInfo?.name} x{city.StationEntrance.m_maxVehicleCount2}");

// Captured after new City(), because the constructor replaces the node buffer. An earlier
// reference would point at a dropped array.
NetNode[] nodes = Singleton<NetManager>.instance.m_nodes.m_buffer;
threading.OnAfterSimulationTick();
// The node flags are recorded after the first tick, which processes the nets and node flags. Line
// refreshes come only on later ticks.
string afterTick1 = nodes[City.MeetingNode].m_flags.ToString();
threading.OnAfterSimulationTick();
threading.OnAfterSimulationTick();
Console.WriteLine($"12. Post-load refresh: node {City.MeetingNode} after tick 1: {afterTick1}; lines refreshed after tick 3: " +
    string.Join(", ", Singleton<TransportManager>.instance.m_updatedLines));

((TrainTrackBaseAI)city.TrainTrack.m_netAI).UpdateNodeFlags(City.MeetingNode, ref nodes[City.MeetingNode]);
// Node 3 has one metro and one train segment. UpdateNodeFlags is called directly here, while the
// ticks above did so through the mod.
Console.WriteLine($"5. Node flags: Train Track AI UpdateNodeFlags on node {City.MeetingNode} (a train and a metro segment): {nodes[City.MeetingNode].m_flags}");

var netTool = new NetTool { m_prefab = city.TrainTrack };
// Stepping with Train Track lists the nets it may join. The list is turned into text before the
// prefab changes, because the same list is rebuilt on the next step.
netTool.SimulationStep();
string withTrain = Names(netTool.m_connectableNets);
netTool.m_prefab = city.MetroGroundTrack;
// OnToolUpdate runs between the prefab change and the next step, as in the tests.
netTool.OnToolUpdate();
netTool.SimulationStep();
// The last part shows that Train Track's connection class was set back after the tool step
// finished.
Console.WriteLine($"6. Net tool: Train Track joins {withTrain}; Metro Track Ground joins {Names(netTool.m_connectableNets)}; " +
    $"Train Track's connection class restored: {city.TrainTrack.m_connectionClass == city.TrainClass}");

var transportTool = new TransportTool { m_prefab = city.Train };
transportTool.SimulationStep();
string trainLine = Names(transportTool.m_connectableNets);
transportTool.m_prefab = city.Metro;
transportTool.SimulationStep();
Console.WriteLine($"7. Transport tool: a train line runs on {trainLine}; a metro line on {Names(transportTool.m_connectableNets)}");

Console.WriteLine($"4. Track connection: Train Track AI CanConnectTo(Metro Track): {city.TrainTrack.m_netAI.CanConnectTo(city.MetroTrack)}");

// This lane belongs to the net that was not loaded, so the answers come only from the CheckType
// patches.
NetInfo.Lane lane = city.MetroStationTrack.m_lanes[0];
Console.WriteLine($"8. Lane checks on a {lane.m_vehicleType} lane: CheckType(Train): {lane.CheckType(VehicleInfo.VehicleType.Train)}; " +
    $"with ThroughLaneCategory: {lane.CheckType(VehicleInfo.VehicleType.Train, MetroTrainThroughMod.ThroughHelper.ThroughLaneCategory, VehicleInfo.VehicleCategoryPart2.None)}; " +
    $"with no category: {lane.CheckType(VehicleInfo.VehicleType.Train, VehicleInfo.VehicleCategoryPart1.None, VehicleInfo.VehicleCategoryPart2.None)}");

// The first step finds a path. The second step, with no leading vehicle set, processes the nets on
// that path and at the target node.
city.TrainAI.SimulationStep(City.TrainID, ref city.TrainVehicle, default);
Console.WriteLine($"10. Train path finding: the first step found a path on {city.PathNets()}");
city.TrainAI.SimulationStep(City.TrainID, ref city.TrainVehicle, default);
Console.WriteLine($"9. Train step: after the second step Metro Station Track (not loaded with the city) carries {lane.m_vehicleType}");

// After disabling, the patch count and CanConnectTo should show the game's own behaviour again, as
// in the tests.
mod.GetType().GetMethod("OnDisabled").Invoke(mod, null);
Console.WriteLine($"3. Disable: {PatchedMethods()} methods still patched; Train Track AI CanConnectTo(Metro Track): " +
    city.TrainTrack.m_netAI.CanConnectTo(city.MetroTrack));
