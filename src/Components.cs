using DroneDepot.ECS;
using Unity.Mathematics;

namespace DroneDepot
{
    public struct DepotComponent
    {
        public Entity owner;
        public float price;
        public byte hasSuppliers;
        public ushort lotsinbaserange;
        public ushort lotsinrange;
        public float availableDeliveries;
        public float generatedDps;
        public float localDps;
        public float bps;
        public float rps;
        public float upkeep;
        public float droneSpawns;
        public float blimpSpawns;
        public int loadingRoute;
    }

    public struct CompanyComponent
    {
        public float money;
        /// <summary>
        /// Research field 0 to 5; ushort.MaxValue when none is chosen.
        /// </summary>
        public ushort researching;
        public int droneRangeLevel;
        public int dpsLevel;
        public int bpsLevel;
        public int researchLevel;
        public int upkeepLevel;
        public int blimpCapacityLevel;
        public float droneRangeResearch;
        public float dpsResearch;
        public float bpsResearch;
        public float researchResearch;
        public float upkeepResearch;
        public float blimpCapacityResearch;
    }

    /// <summary>
    /// The city lies in the x-z plane.
    /// </summary>
    public struct PositionComponent
    {
        public float3 position;
    }

    public struct RoadComponent
    {
        public Entity nodeA;
        public Entity nodeB;
    }

    /// <summary>
    /// Flight from start to end; w holds the time at each end.
    /// </summary>
    public struct TrajectoryComponent
    {
        public float4 start;
        public float4 end;
    }

    /// <summary>
    /// Marks what a renderer would draw as a mesh; no renderer is part of this project.
    /// </summary>
    public struct MeshRendererComponent
    {
    }

    /// <summary>
    /// The line a renderer would draw, as from a route's home to its destination.
    /// </summary>
    public struct LineRendererComponent
    {
        public float3 positionA;
        public float3 positionB;
    }

    /// <summary>
    /// step is the node of the drone's path list it has reached; range limits path finding.
    /// </summary>
    public struct PathComponent
    {
        public int step;
        public Entity destination;
        public float range;
    }

    public struct PathNodeElement
    {
        public Entity node;
    }

    public struct DroneComponent
    {
        public Entity home;
        public byte landing;
    }

    public struct BlimpComponent
    {
        public int loadedDeliveries;
        public Entity route;
        public byte outgoing;
    }

    public struct RouteComponent
    {
        public Entity home;
        public Entity destination;
        public float distance;
        public Entity loadingBlimp;
    }

    public struct BlimpElement
    {
        public Entity entity;
    }

    public struct RouteElement
    {
        public Entity entity;
    }

    public struct DepotSquareElement
    {
        public int level;
        public SquareType type;
    }

    public enum SquareType
    {
        Empty,
        Dps,
        BlimpDps,
        Research
    }
}
