// Stand-in for the game's Assembly-CSharp: the prefab types the mod reads and changes, with the loaded
// prefab collections. Written from the mod's calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Holds prefab data types and a static list of loaded prefabs for each type, filled by
/// InitializePrefabs and emptied by DestroyPrefabs, which FindLoaded searches by name (null when
/// absent) and GetLoaded reads by index (null past the end). A net's ConnectionClass falls back to
/// m_class, and a lane's CheckType tests for overlapping vehicle-type flags.
/// </summary>
public class PrefabInfo
{
    public string name;
}

public static class PrefabCollection<T> where T : PrefabInfo
{
    private static readonly List<T> s_loaded = new List<T>();

    public static T FindLoaded(string name)
    {
        foreach (T prefab in s_loaded)
        {
            if (prefab.name == name) return prefab;
        }
        return null;
    }

    public static int LoadedCount()
    {
        return s_loaded.Count;
    }

    public static T GetLoaded(uint index)
    {
        return index < s_loaded.Count ? s_loaded[(int)index] : null;
    }

    // Host side: loads prefabs for a city.
    public static void InitializePrefabs(params T[] prefabs)
    {
        s_loaded.AddRange(prefabs);
    }

    // Host side: unloads every prefab, for a new city.
    public static void DestroyPrefabs()
    {
        s_loaded.Clear();
    }
}

public class ItemClass
{
    public enum SubService
    {
        None,
        PublicTransportTrain,
        PublicTransportMetro,
        PublicTransportBus
    }

    public enum Layer
    {
        Default,
        MetroTunnels
    }

    public SubService m_subService;
    public Layer m_layer;
}

public class VehicleInfo
{
    [Flags]
    public enum VehicleType
    {
        None = 0,
        Train = 1,
        Metro = 2,
        Car = 4
    }

    [Flags]
    public enum VehicleCategoryPart1
    {
        None = 0
    }

    public enum VehicleCategoryPart2
    {
        None = 0
    }
}

public class NetInfo : PrefabInfo
{
    [Flags]
    public enum ConnectGroup
    {
        None = 0
    }

    public class Lane
    {
        public float m_position;
        public VehicleInfo.VehicleType m_vehicleType;
        public VehicleInfo.VehicleType m_stopType;
        public VehicleInfo.VehicleCategoryPart1 m_vehicleCategoryPart1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckType(VehicleInfo.VehicleType vehicleType)
        {
            return (m_vehicleType & vehicleType) != VehicleInfo.VehicleType.None;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckType(VehicleInfo.VehicleType vehicleType, VehicleInfo.VehicleCategoryPart1 vehicleCategoryPart1, VehicleInfo.VehicleCategoryPart2 vehicleCategoryPart2)
        {
            return (m_vehicleType & vehicleType) != VehicleInfo.VehicleType.None &&
                (m_vehicleCategoryPart1 & vehicleCategoryPart1) != VehicleInfo.VehicleCategoryPart1.None;
        }
    }

    public ItemClass m_class;
    public ItemClass m_connectionClass;
    public Lane[] m_lanes;
    public ConnectGroup m_connectGroup;
    public NetAI m_netAI;

    // The class the host compares when nets join: m_connectionClass, else m_class.
    internal ItemClass ConnectionClass
    {
        get { return m_connectionClass != null ? m_connectionClass : m_class; }
    }
}

public class TransportInfo : PrefabInfo
{
    public enum TransportType
    {
        Train,
        Metro
    }

    public ItemClass m_class;
    public TransportType m_transportType;
}

public class BuildingInfo : PrefabInfo
{
    public class SubInfo
    {
        public BuildingInfo m_buildingInfo;
    }

    public BuildingAI m_buildingAI;
    public SubInfo[] m_subBuildings;
}

public class BuildingAI
{
}

public class TransportStationAI : BuildingAI
{
    public TransportInfo m_transportInfo;
    public TransportInfo m_secondaryTransportInfo;
    public int m_maxVehicleCount;
    public int m_maxVehicleCount2;
}
