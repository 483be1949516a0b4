// Stand-in for the game's Assembly-CSharp: the AIs, tools and managers the mod patches or reads. Each
// patched method does the host's work in its plainest form, so that what a patch changes shows from
// outside. Written from the mod's calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ColossalFramework;
using UnityEngine;

public class NetAI
{
    public NetInfo m_info;

    // Two nets join when they have the same connection class.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanConnectTo(NetInfo other)
    {
        return m_info.ConnectionClass == other.ConnectionClass;
    }
}

public class TrainTrackBaseAI : NetAI
{
    // End, Bend or Junction from how many segments of this net's class meet at the node.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNodeFlags(ushort nodeID, ref NetNode data)
    {
        NetSegment[] segments = Singleton<NetManager>.instance.m_segments.m_buffer;
        int count = 0;
        for (int i = 0; i < 8; i++)
        {
            ushort segment = data.GetSegment(i);
            if (segment != 0 && segments[segment].Info.m_class == m_info.m_class) count++;
        }
        data.m_flags &= ~(NetNode.Flags.End | NetNode.Flags.Bend | NetNode.Flags.Junction);
        data.m_flags |= count <= 1 ? NetNode.Flags.End : count == 2 ? NetNode.Flags.Bend : NetNode.Flags.Junction;
    }
}

public class NetTool
{
    public NetInfo m_prefab;
    // The loaded nets that the last SimulationStep found the tool may join.
    public List<NetInfo> m_connectableNets = new List<NetInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SimulationStep()
    {
        m_connectableNets = FindConnectable(m_prefab.m_class.m_subService);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnToolUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnToolGUI() { }

    // The loaded nets whose connection class has the given sub service.
    internal static List<NetInfo> FindConnectable(ItemClass.SubService subService)
    {
        var nets = new List<NetInfo>();
        for (uint i = 0; i < PrefabCollection<NetInfo>.LoadedCount(); i++)
        {
            NetInfo net = PrefabCollection<NetInfo>.GetLoaded(i);
            if (net.ConnectionClass.m_subService == subService) nets.Add(net);
        }
        return nets;
    }
}

public class TransportTool
{
    public TransportInfo m_prefab;
    // The loaded nets that the last SimulationStep found the line may run on.
    public List<NetInfo> m_connectableNets = new List<NetInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SimulationStep()
    {
        m_connectableNets = NetTool.FindConnectable(m_prefab.m_class.m_subService);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnToolUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnToolGUI() { }
}

public struct Vehicle
{
    public ushort m_leadingVehicle;
    public uint m_path;
    public ushort m_targetBuilding;
}

public class TrainAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
    {
        if (data.m_path == 0) StartPathFind(vehicleID, ref data);
    }

    // Finds a start and a target position on train lanes and stores them as the vehicle's path.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool StartPathFind(ushort vehicleID, ref Vehicle vehicleData)
    {
        PathManager paths = Singleton<PathManager>.instance;
        PathUnit.Position start;
        PathUnit.Position target;
        if (!paths.FindPathPosition(ItemClass.SubService.PublicTransportTrain, VehicleInfo.VehicleType.Train, false, out start) ||
            !paths.FindPathPosition(start, ItemClass.SubService.PublicTransportTrain, VehicleInfo.VehicleType.Train, false, out target))
        {
            return false;
        }
        vehicleData.m_path = paths.CreatePath(start, target);
        return true;
    }
}

public class PassengerTrainAI : TrainAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool StartPathFind(ushort vehicleID, ref Vehicle vehicleData)
    {
        return base.StartPathFind(vehicleID, ref vehicleData);
    }
}

public class Array16<T>
{
    public T[] m_buffer;

    public Array16(uint size)
    {
        m_buffer = new T[size];
    }
}

public class Array32<T>
{
    public T[] m_buffer;

    public Array32(uint size)
    {
        m_buffer = new T[size];
    }
}

public struct NetSegment
{
    [Flags]
    public enum Flags
    {
        None = 0,
        Created = 1
    }

    public Flags m_flags;
    public NetInfo Info;
    public ushort m_startNode;
    public ushort m_endNode;
}

public struct NetNode
{
    [Flags]
    public enum Flags
    {
        None = 0,
        Created = 1,
        End = 2,
        Bend = 4,
        Junction = 8
    }

    public Flags m_flags;
    public ushort m_segment0;
    public ushort m_segment1;
    public ushort m_segment2;
    public ushort m_segment3;
    public ushort m_segment4;
    public ushort m_segment5;
    public ushort m_segment6;
    public ushort m_segment7;

    public ushort GetSegment(int index)
    {
        switch (index)
        {
            case 0: return m_segment0;
            case 1: return m_segment1;
            case 2: return m_segment2;
            case 3: return m_segment3;
            case 4: return m_segment4;
            case 5: return m_segment5;
            case 6: return m_segment6;
            case 7: return m_segment7;
            default: return 0;
        }
    }
}

public class NetManager
{
    public Array16<NetSegment> m_segments = new Array16<NetSegment>(36864);
    public Array16<NetNode> m_nodes = new Array16<NetNode>(32768);

    public void UpdateSegment(ushort segment)
    {
        UpdateNode(m_segments.m_buffer[segment].m_startNode);
        UpdateNode(m_segments.m_buffer[segment].m_endNode);
    }

    // Recomputes the node's flags through the AI of the net of its first segment.
    public void UpdateNode(ushort node)
    {
        for (int i = 0; i < 8; i++)
        {
            ushort segment = m_nodes.m_buffer[node].GetSegment(i);
            if (segment == 0) continue;
            TrainTrackBaseAI ai = m_segments.m_buffer[segment].Info.m_netAI as TrainTrackBaseAI;
            if (ai != null) ai.UpdateNodeFlags(node, ref m_nodes.m_buffer[node]);
            return;
        }
    }
}

public struct TransportLine
{
    [Flags]
    public enum Flags
    {
        None = 0,
        Created = 1
    }

    public Flags m_flags;
}

public class TransportManager
{
    public Array16<TransportLine> m_lines = new Array16<TransportLine>(256);
    // The ids of the lines refreshed so far.
    public List<ushort> m_updatedLines = new List<ushort>();

    public void UpdateLine(ushort lineID)
    {
        m_updatedLines.Add(lineID);
    }
}

public struct PathUnit
{
    public struct Position
    {
        public ushort m_segment;
    }

    public byte m_positionCount;
    private Position[] m_positions;

    public bool GetPosition(int index, out Position position)
    {
        position = index < m_positionCount ? m_positions[index] : default(Position);
        return index < m_positionCount;
    }

    // Host side: sets a position, counting it in.
    public void SetPosition(int index, Position position)
    {
        if (m_positions == null) m_positions = new Position[12];
        m_positions[index] = position;
        if (index >= m_positionCount) m_positionCount = (byte)(index + 1);
    }
}

public class PathManager
{
    public Array32<PathUnit> m_pathUnits = new Array32<PathUnit>(262144);
    private uint m_pathUnitCount;

    // A start position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPathPosition(ItemClass.SubService subService, VehicleInfo.VehicleType vehicleType, bool allowUnderground, out PathUnit.Position position)
    {
        return FindSegment(subService, vehicleType, allowUnderground, 0, out position);
    }

    // A target position, on another segment than the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPathPosition(PathUnit.Position startPosition, ItemClass.SubService subService, VehicleInfo.VehicleType vehicleType, bool undergroundTarget, out PathUnit.Position position)
    {
        return FindSegment(subService, vehicleType, undergroundTarget, startPosition.m_segment, out position);
    }

    // The first created segment with a lane for the vehicle type, of the sub service unless it is None,
    // and on the MetroTunnels layer only when underground is allowed.
    private static bool FindSegment(ItemClass.SubService subService, VehicleInfo.VehicleType vehicleType, bool underground, ushort skipSegment, out PathUnit.Position position)
    {
        NetSegment[] segments = Singleton<NetManager>.instance.m_segments.m_buffer;
        for (int s = 1; s < segments.Length; s++)
        {
            NetInfo info = segments[s].Info;
            if (s == skipSegment || (segments[s].m_flags & NetSegment.Flags.Created) == NetSegment.Flags.None) continue;
            if (subService != ItemClass.SubService.None && info.m_class.m_subService != subService) continue;
            if (info.m_class.m_layer == ItemClass.Layer.MetroTunnels && !underground) continue;
            foreach (NetInfo.Lane lane in info.m_lanes)
            {
                if (!lane.CheckType(vehicleType)) continue;
                position = new PathUnit.Position { m_segment = (ushort)s };
                return true;
            }
        }
        position = default(PathUnit.Position);
        return false;
    }

    // Host side: stores a path from start to target in a new path unit and returns its id.
    public uint CreatePath(PathUnit.Position start, PathUnit.Position target)
    {
        uint unit = ++m_pathUnitCount;
        m_pathUnits.m_buffer[unit].SetPosition(0, start);
        m_pathUnits.m_buffer[unit].SetPosition(1, target);
        return unit;
    }
}
