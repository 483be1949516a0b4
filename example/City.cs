// A small city on the stand-ins, loaded as the game would load it. The example runs the mod's jobs on it,
// and the tests start from it.
using ColossalFramework;

/// <summary>
/// Each new City replaces the shared game state: the constructor empties the static prefab
/// collections and gives NetManager and TransportManager fresh buffers, so the previous city, or a
/// test's added segment, does not carry over.
/// </summary>
public class City
{
    /// <summary>
    /// Node where the metro track (segment 2) meets the train track (segment 3). It also serves as
    /// the train's target building id, which the mod's train step reads as a node.
    /// </summary>
    public const ushort MeetingNode = 3;
    public const ushort TrainID = 1;

    public readonly ItemClass TrainClass = new ItemClass { m_subService = ItemClass.SubService.PublicTransportTrain };
    /// <summary>
    /// Metro Track Ground gets its own ItemClass on the Default layer, not this class, so the tools
    /// can tell ground metro apart from tunnel metro on MetroTunnels.
    /// </summary>
    public readonly ItemClass MetroClass = new ItemClass { m_subService = ItemClass.SubService.PublicTransportMetro, m_layer = ItemClass.Layer.MetroTunnels };
    public readonly NetInfo TrainTrack;
    public readonly NetInfo MetroTrack;
    public readonly NetInfo MetroGroundTrack;
    // A net that is in the city but was not loaded with it.
    public readonly NetInfo MetroStationTrack;
    public readonly TransportInfo Train;
    public readonly TransportInfo Metro;
    public readonly TransportStationAI Station;
    public readonly TransportStationAI StationEntrance;
    public readonly PassengerTrainAI TrainAI = new PassengerTrainAI();
    /// <summary>
    /// This is a public field so the example and the tests can pass it by ref to
    /// PassengerTrainAI.SimulationStep and read back the path it sets.
    /// </summary>
    public Vehicle TrainVehicle = new Vehicle { m_targetBuilding = MeetingNode };

    public City()
    {
        // The first Metro Track lane is the only stop lane. After a game load, the tests expect
        // the other lane at -2 instead of -1.8, carrying Train | Metro.
        TrainTrack = Net("Train Track", TrainClass, new NetInfo.Lane { m_vehicleType = VehicleInfo.VehicleType.Train });
        MetroTrack = Net("Metro Track", MetroClass,
            new NetInfo.Lane { m_position = 1.8f, m_vehicleType = VehicleInfo.VehicleType.Metro, m_stopType = VehicleInfo.VehicleType.Metro },
            new NetInfo.Lane { m_position = -1.8f, m_vehicleType = VehicleInfo.VehicleType.Metro });
        // A connect group of its own, not one of the track groups.
        MetroTrack.m_connectGroup = (NetInfo.ConnectGroup)1;
        MetroGroundTrack = Net("Metro Track Ground", new ItemClass { m_subService = ItemClass.SubService.PublicTransportMetro },
            new NetInfo.Lane { m_vehicleType = VehicleInfo.VehicleType.Metro });
        MetroStationTrack = Net("Metro Station Track", MetroClass, new NetInfo.Lane { m_vehicleType = VehicleInfo.VehicleType.Metro });
        Train = new TransportInfo { name = "Train", m_class = TrainClass, m_transportType = TransportInfo.TransportType.Train };
        Metro = new TransportInfo { name = "Metro", m_class = MetroClass, m_transportType = TransportInfo.TransportType.Metro };
        // A station with no secondary transport gets Train as its secondary transport on load,
        // with m_maxVehicleCount2 taken from this 4.
        Station = new TransportStationAI { m_transportInfo = Metro, m_maxVehicleCount = 4 };
        StationEntrance = new TransportStationAI { m_transportInfo = Metro, m_maxVehicleCount = 2 };
        var entrance = new BuildingInfo { name = "Metro Station Entrance", m_buildingAI = StationEntrance };
        // Only the station is registered as a building prefab, so the entrance can be reached only
        // through m_subBuildings.
        var station = new BuildingInfo { name = "Metro Station", m_buildingAI = Station, m_subBuildings = new[] { new BuildingInfo.SubInfo { m_buildingInfo = entrance } } };

        // The collections are static and last for the whole process. Without this clearing, each
        // City would append duplicates, and FindLoaded would return a prefab from an earlier city.
        PrefabCollection<NetInfo>.DestroyPrefabs();
        PrefabCollection<TransportInfo>.DestroyPrefabs();
        PrefabCollection<BuildingInfo>.DestroyPrefabs();
        // MetroStationTrack is left out here, so code that walks the loaded prefabs does not see
        // it. Only segment 1 and the tests that load it later reach it.
        PrefabCollection<NetInfo>.InitializePrefabs(TrainTrack, MetroTrack, MetroGroundTrack);
        PrefabCollection<TransportInfo>.InitializePrefabs(Train, Metro);
        PrefabCollection<BuildingInfo>.InitializePrefabs(station);

        // Node 1 - station track - node 2 - metro track - node 3 - train track - node 4.
        NetManager net = Singleton<NetManager>.instance;
        // New arrays of the same length drop every node and segment of the previous city,
        // including slot 5, which some tests fill.
        net.m_segments.m_buffer = new NetSegment[net.m_segments.m_buffer.Length];
        net.m_nodes.m_buffer = new NetNode[net.m_nodes.m_buffer.Length];
        Segment(1, MetroStationTrack, 1, 2);
        Segment(2, MetroTrack, 2, 3);
        Segment(3, TrainTrack, 3, 4);
        // Each node lists its segments in m_segment0, 1 and 2. Ends 1 and 4 have one segment, and
        // nodes 2 and 3 have two.
        net.m_nodes.m_buffer[1] = new NetNode { m_flags = NetNode.Flags.Created, m_segment0 = 1 };
        net.m_nodes.m_buffer[2] = new NetNode { m_flags = NetNode.Flags.Created, m_segment0 = 1, m_segment1 = 2 };
        net.m_nodes.m_buffer[MeetingNode] = new NetNode { m_flags = NetNode.Flags.Created, m_segment0 = 2, m_segment1 = 3 };
        net.m_nodes.m_buffer[4] = new NetNode { m_flags = NetNode.Flags.Created, m_segment0 = 3 };

        TransportManager transport = Singleton<TransportManager>.instance;
        transport.m_lines.m_buffer = new TransportLine[transport.m_lines.m_buffer.Length];
        transport.m_lines.m_buffer[1].m_flags = TransportLine.Flags.Created;
        transport.m_updatedLines.Clear();
    }

    /// <summary>
    /// Every net, metro or bus included, gets a TrainTrackBaseAI, so the patched train-track AI
    /// methods run for all of them.
    /// </summary>
    public static NetInfo Net(string name, ItemClass itemClass, params NetInfo.Lane[] lanes)
    {
        var info = new NetInfo { name = name, m_class = itemClass, m_lanes = lanes, m_netAI = new TrainTrackBaseAI() };
        // Back-reference from the AI to its net. CanConnectTo and UpdateNodeFlags need it to know
        // which net they are judging.
        info.m_netAI.m_info = info;
        return info;
    }

    /// <summary>
    /// Overwrites slot id outright. The node's segment fields must be set separately to link the
    /// segment in.
    /// </summary>
    public static void Segment(ushort id, NetInfo info, ushort startNode, ushort endNode)
    {
        Singleton<NetManager>.instance.m_segments.m_buffer[id] = new NetSegment { m_flags = NetSegment.Flags.Created, Info = info, m_startNode = startNode, m_endNode = endNode };
    }

    // The names of the nets on the vehicle's path, in order.
    public string PathNets()
    {
        // Valid only after a train step has stored a path in m_path. For example, the first step
        // in this city yields "Metro Station Track, Metro Track".
        PathUnit unit = Singleton<PathManager>.instance.m_pathUnits.m_buffer[TrainVehicle.m_path];
        var names = new List<string>();
        // Reads only the first m_positionCount positions of the single path unit.
        for (int i = 0; i < unit.m_positionCount; i++)
        {
            unit.GetPosition(i, out PathUnit.Position position);
            names.Add(Singleton<NetManager>.instance.m_segments.m_buffer[position.m_segment].Info.name);
        }
        return string.Join(", ", names);
    }
}
