using ColossalFramework;
using HarmonyLib;
using ICities;
using MetroTrainThroughMod;
using Xunit;
using static VehicleInfo.VehicleType;

// Harmony patches are global to the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MetroTrainThroughTests
{
    private readonly ModInfo mod = new ModInfo();
    private readonly ThroughServiceLoader loader = new ThroughServiceLoader();
    private readonly ThroughServiceThreading threading = new ThroughServiceThreading();
    private readonly City city;

    public MetroTrainThroughTests()
    {
        // This runs before every test, so OnEnabled is called many times in one process. The test
        // at 380 checks that a single prefix remains anyway.
        mod.OnEnabled();
        city = new City();
    }

    private static NetNode[] Nodes => Singleton<NetManager>.instance.m_nodes.m_buffer;

    private void Load() => loader.OnLevelLoaded(LoadMode.LoadGame);

    // The game calls the tool's GUI method on its main thread while the simulation thread steps it.
    private static int FewestWhileTheGuiRuns(Action onToolGUI, Func<int> simulationStep)
    {
        // One million GUI calls run on a second thread while this thread keeps stepping. If a GUI
        // call's class swap leaked into a step, the smallest count would drop below the expected
        // count. If the thread ends before the loop starts, the result stays int.MaxValue and the
        // assertion fails.
        var gui = new Thread(() => { for (int i = 0; i < 1000000; i++) onToolGUI(); });
        gui.Start();
        int fewest = int.MaxValue;
        while (gui.IsAlive) fewest = Math.Min(fewest, simulationStep());
        return fewest;
    }

    [Fact]
    public void TheGameListsTheMod()
    {
        // Single fails unless exactly one IUserMod type exists, as the game expects.
        Type listed = typeof(ModInfo).Assembly.GetTypes().Single(t => typeof(IUserMod).IsAssignableFrom(t));
        var info = (IUserMod)Activator.CreateInstance(listed);
        Assert.Equal("Metro-Train Through Service", info.Name);
        Assert.Contains("between Train and Metro networks", info.Description);
    }

    [Fact]
    public void EnablingPatchesOnceAndDisablingGivesTheGameAnswerBack()
    {
        NetAI trainAI = city.TrainTrack.m_netAI;
        mod.OnEnabled();
        Assert.True(trainAI.CanConnectTo(city.MetroTrack));
        // Two OnEnabled calls have run by now, the constructor's and this one, yet only one prefix
        // may exist.
        Assert.Single(Harmony.GetPatchInfo(typeof(NetAI).GetMethod("CanConnectTo")).Prefixes);
        mod.OnDisabled();
        // With the patches removed, the game's own answer for a train and metro pair is false.
        Assert.False(trainAI.CanConnectTo(city.MetroTrack));
        mod.OnEnabled();
        Assert.True(trainAI.CanConnectTo(city.MetroTrack));
    }

    [Fact]
    public void TrainAndMetroTracksConnectAndOtherPairsKeepTheGameAnswer()
    {
        // The bus net has a different sub-service and no lanes. The bare NetInfo has a null class,
        // and CanConnectTo must return false rather than throw.
        NetInfo bus = City.Net("Bus Lane", new ItemClass { m_subService = ItemClass.SubService.PublicTransportBus });
        Assert.True(city.MetroTrack.m_netAI.CanConnectTo(city.TrainTrack));
        Assert.False(city.TrainTrack.m_netAI.CanConnectTo(bus));
        Assert.False(city.TrainTrack.m_netAI.CanConnectTo(new NetInfo()));
    }

    [Fact]
    public void AnEndNodeWhereTracksMeetBecomesABendOrAJunction()
    {
        var trainAI = (TrainTrackBaseAI)city.TrainTrack.m_netAI;
        trainAI.UpdateNodeFlags(City.MeetingNode, ref Nodes[City.MeetingNode]);
        // One metro and one train segment form a two-segment node, which becomes Bend.
        Assert.Equal(NetNode.Flags.Created | NetNode.Flags.Bend, Nodes[City.MeetingNode].m_flags);

        // Segment 5 adds a third track, Metro Track Ground, to node 3, which then needs Junction.
        City.Segment(5, city.MetroGroundTrack, City.MeetingNode, 5);
        Nodes[City.MeetingNode].m_segment2 = 5;
        trainAI.UpdateNodeFlags(City.MeetingNode, ref Nodes[City.MeetingNode]);
        Assert.Equal(NetNode.Flags.Created | NetNode.Flags.Junction, Nodes[City.MeetingNode].m_flags);

        // Two train segments make the game's own Bend, without End: the third track does not change it.
        City.Segment(5, city.TrainTrack, City.MeetingNode, 5);
        trainAI.UpdateNodeFlags(City.MeetingNode, ref Nodes[City.MeetingNode]);
        Assert.Equal(NetNode.Flags.Created | NetNode.Flags.Bend, Nodes[City.MeetingNode].m_flags);
    }

    [Fact]
    public void TheNetToolJoinsTracksOfTheOtherKindOnItsLayer()
    {
        Load();
        var tool = new NetTool { m_prefab = city.TrainTrack };
        tool.SimulationStep();
        // Metro Track sits on MetroTunnels, so it is not joined. The list keeps prefab load order.
        Assert.Equal(new[] { city.TrainTrack, city.MetroGroundTrack }, tool.m_connectableNets);
        // After the step, the borrowed connection class is returned to the net's own class.
        Assert.Same(city.MetroGroundTrack.m_class, city.MetroGroundTrack.m_connectionClass);
    }

    [Fact]
    public void TheNetToolRestoresWhenTheOutermostCallEndsAlsoAfterAThrow()
    {
        Load();
        var tool = new NetTool { m_prefab = city.TrainTrack };
        // The patch is entered by hand so that OnToolGUI runs as a nested call. The inner call
        // must not restore anything, so TrainClass stays until the outer Finalizer runs.
        NetToolClassSwapPatch.Prefix(tool, out bool outerCall);
        tool.OnToolGUI();
        Assert.Same(city.TrainClass, city.MetroGroundTrack.m_connectionClass);
        NetToolClassSwapPatch.Finalizer(outerCall);
        Assert.Same(city.MetroGroundTrack.m_class, city.MetroGroundTrack.m_connectionClass);

        // Every concurrent step must still see 2 nets, so a GUI call's swap never shows through.
        Assert.Equal(2, FewestWhileTheGuiRuns(tool.OnToolGUI, () => { tool.SimulationStep(); return tool.m_connectableNets.Count; }));
        Assert.Same(city.MetroGroundTrack.m_class, city.MetroGroundTrack.m_connectionClass);

        // The game's connection check throws on a net without a class.
        PrefabCollection<NetInfo>.InitializePrefabs(new NetInfo { name = "Broken" });
        // The step throws on the net with no class, yet the Finalizer still restores the class.
        Assert.Throws<NullReferenceException>(tool.SimulationStep);
        Assert.Same(city.MetroGroundTrack.m_class, city.MetroGroundTrack.m_connectionClass);
    }

    [Fact]
    public void TrainLinesRunOnEveryTrackAndMetroLinesOnTrainTracks()
    {
        Load();
        var tool = new TransportTool { m_prefab = city.Train };
        tool.SimulationStep();
        // Both line tools see all three tracks, in load order. Train Track's class is checked
        // afterwards to confirm it was restored.
        Assert.Equal(new[] { city.TrainTrack, city.MetroTrack, city.MetroGroundTrack }, tool.m_connectableNets);
        tool.m_prefab = city.Metro;
        tool.OnToolUpdate();
        tool.SimulationStep();
        Assert.Equal(new[] { city.TrainTrack, city.MetroTrack, city.MetroGroundTrack }, tool.m_connectableNets);
        Assert.Same(city.TrainClass, city.TrainTrack.m_connectionClass);

        // The metro line tool leaves metro tracks with their own class.
        TransportToolClassSwapPatch.Prefix(tool, out bool state);
        Assert.Same(city.MetroClass, city.TrainTrack.m_connectionClass);
        Assert.Same(city.MetroGroundTrack.m_class, city.MetroGroundTrack.m_connectionClass);
        TransportToolClassSwapPatch.Finalizer(state);
        Assert.Equal(3, FewestWhileTheGuiRuns(tool.OnToolGUI, () => { tool.SimulationStep(); return tool.m_connectableNets.Count; }));
    }

    [Fact]
    public void MetroLanesAnswerTrainQueries()
    {
        // The station track was never loaded or processed, so a true answer comes only from the
        // CheckType patches.
        NetInfo.Lane metroLane = city.MetroStationTrack.m_lanes[0];
        Assert.True(metroLane.CheckType(Train));
        Assert.True(metroLane.CheckType(Train, ThroughHelper.ThroughLaneCategory, VehicleInfo.VehicleCategoryPart2.None));
        // The three-argument form answers Train only when the through category is asked for. With
        // no category, the answer stays false.
        Assert.False(metroLane.CheckType(Train, VehicleInfo.VehicleCategoryPart1.None, VehicleInfo.VehicleCategoryPart2.None));
        // The patch works one way only: a train lane still does not answer a metro query.
        Assert.False(city.TrainTrack.m_lanes[0].CheckType(Metro));
    }

    [Fact]
    public void ALeadingTrainProcessesTheNetsOnItsPathAndAtItsTargetNode()
    {
        Load();
        NetInfo elevated = City.Net("Metro Track Elevated", city.MetroClass, new NetInfo.Lane { m_vehicleType = Metro });
        // A net attached at node 4, which becomes the train's target, so the step must reach nets
        // at the target node as well as those on the path.
        City.Segment(5, elevated, 4, 5);
        Nodes[4].m_segment1 = 5;
        city.TrainVehicle.m_targetBuilding = 4;
        city.TrainVehicle.m_path = Singleton<PathManager>.instance.CreatePath(new PathUnit.Position { m_segment = 1 }, new PathUnit.Position { m_segment = 2 });

        // A nonzero m_leadingVehicle marks a trailing car, which processes nothing.
        city.TrainVehicle.m_leadingVehicle = 2;
        city.TrainAI.SimulationStep(City.TrainID, ref city.TrainVehicle, default);
        Assert.False(ThroughHelper.IsProcessedNetInfo(city.MetroStationTrack) || ThroughHelper.IsProcessedNetInfo(elevated));

        // As the leading vehicle, the train turns both the path net and the target-node net into
        // Train | Metro.
        city.TrainVehicle.m_leadingVehicle = 0;
        city.TrainAI.SimulationStep(City.TrainID, ref city.TrainVehicle, default);
        Assert.Equal(Train | Metro, city.MetroStationTrack.m_lanes[0].m_vehicleType);
        Assert.Equal(Train | Metro, elevated.m_lanes[0].m_vehicleType);
    }

    [Fact]
    public void TrainPathFindingTakesUndergroundMetroTracksAndNothingElseChanges()
    {
        city.TrainAI.SimulationStep(City.TrainID, ref city.TrainVehicle, default);
        // The train path goes through underground metro tracks.
        Assert.Equal("Metro Station Track, Metro Track", city.PathNets());

        Assert.True(Singleton<PathManager>.instance.FindPathPosition(ItemClass.SubService.PublicTransportTrain, Train, false, out PathUnit.Position start));
        // Train path finding still starts on segment 3, the train track.
        Assert.Equal(3, start.m_segment);
    }

    [Fact]
    public void LoadingACityOpensMetroTracksAndStationsToTrains()
    {
        // A scenario start counts as a game load, just as LoadGame does.
        loader.OnLevelLoaded(LoadMode.NewGameFromScenario);
        NetInfo.Lane stopLane = city.MetroTrack.m_lanes[0], lane = city.MetroTrack.m_lanes[1];
        Assert.Equal(Train | Metro, lane.m_vehicleType);
        Assert.Equal(ThroughHelper.ThroughLaneCategory, lane.m_vehicleCategoryPart1);
        // The plain lane moves from -1.8 to -2.
        Assert.Equal(-2f, lane.m_position);
        Assert.Equal(Train | Metro, stopLane.m_stopType);
        Assert.Equal((NetInfo.ConnectGroup)2225, city.MetroTrack.m_connectGroup);
        Assert.Same(city.Train, city.Station.m_secondaryTransportInfo);
        // The secondary count copies the station's m_maxVehicleCount of 4.
        Assert.Equal(4, city.Station.m_maxVehicleCount2);
        Assert.Same(city.Train, city.StationEntrance.m_secondaryTransportInfo);
    }

    [Fact]
    public void EditorLoadsAndCitiesWithoutTrainsChangeNothing()
    {
        // An editor load changes nothing. The load after it finds no Train prefab, because the
        // TransportInfo collection was emptied, so it changes nothing either.
        loader.OnLevelLoaded(LoadMode.LoadMap);
        PrefabCollection<TransportInfo>.DestroyPrefabs();
        Load();
        Assert.Equal(Metro, city.MetroTrack.m_lanes[1].m_vehicleType);
        Assert.Null(city.Station.m_secondaryTransportInfo);
    }

    [Fact]
    public void StationsKeepTheirSecondaryTransportAndSecondCount()
    {
        city.Station.m_secondaryTransportInfo = city.Metro;
        city.StationEntrance.m_maxVehicleCount2 = 1;
        Load();
        // A station that already has a secondary transport keeps it, and its second count stays 0.
        Assert.Same(city.Metro, city.Station.m_secondaryTransportInfo);
        Assert.Equal(0, city.Station.m_maxVehicleCount2);
        // An existing second count of 1 on the entrance is not overwritten.
        Assert.Equal(1, city.StationEntrance.m_maxVehicleCount2);
    }

    [Fact]
    public void TicksAfterALoadRefreshTracksThenLinesOnce()
    {
        Load();
        // Loaded after the level load, so only the first tick can process this net.
        PrefabCollection<NetInfo>.InitializePrefabs(city.MetroStationTrack);
        List<ushort> updatedLines = Singleton<TransportManager>.instance.m_updatedLines;
        // Tick 1 processes nets and node flags, and tick 2 queues no lines yet.
        threading.OnAfterSimulationTick();
        Assert.Equal(Train | Metro, city.MetroStationTrack.m_lanes[0].m_vehicleType);
        Assert.Equal(NetNode.Flags.Created | NetNode.Flags.Bend, Nodes[City.MeetingNode].m_flags);
        threading.OnAfterSimulationTick();
        Assert.Empty(updatedLines);
        threading.OnAfterSimulationTick();
        threading.OnAfterSimulationTick();
        threading.OnAfterSimulationTick();
        Assert.Equal(new ushort[] { 1 }, updatedLines);
    }
}
