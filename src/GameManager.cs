/*
 * Builds the city once and steps it each frame. Start creates the player company, an 8 by 8 grid
 * of crossings joined by roads, and three depots on crossings, each with a route list and a square
 * list. It then hands the pools to a DepotSystem and a PathFindingSystem, which hold references to
 * each other. Update passes Time.time to the depot step, the path step and the drone step in that
 * order, and OnDestroy disposes both systems.
 */
using DroneDepot.ECS;
using Unity.Mathematics;
using UnityEngine;

namespace DroneDepot
{
    /// <summary>
    /// The MonoBehaviour the engine calls: Start builds the world and the city, Update runs the
    /// systems each frame.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// One instance, shared by reference with both systems and read here for the base drone
        /// range.
        /// </summary>
        public GameplayVariables gameplayVariables = new GameplayVariables();

        public DepotSystem depotSystem;
        /// <summary>
        /// The company entity; it is created first, so its id is 1.
        /// </summary>
        public Entity player;

        PathFindingSystem pathSystem;
        World world;

        readonly int citySize = 8;
        readonly float crossingDistance = 100;
        readonly int squaresPerDepot = 8;

        public void Start()
        {
            world = new World();

            var depotPool = new ComponentPool<DepotComponent>();
            var positionPool = new ComponentPool<PositionComponent>();
            var roadPool = new ComponentPool<RoadComponent>();
            var trajectoryPool = new ComponentPool<TrajectoryComponent>();
            var pathPool = new ComponentPool<PathComponent>();
            var pathListPool = new ListComponentPool<PathNodeElement>();
            var companyPool = new ComponentPool<CompanyComponent>();
            var routeListPool = new ListComponentPool<RouteElement>();
            var squareListPool = new ListComponentPool<DepotSquareElement>();

            player = world.CreateEntity();
            // Starts with 2000 money and ushort.MaxValue, meaning no research chosen.
            companyPool.CreateComponent(new CompanyComponent { money = 2000, researching = ushort.MaxValue }, player);

            // A square grid of crossings in the x-z plane, each joined to its neighbours by roads.
            var crossings = new Entity[citySize, citySize];
            for (int x = 0; x < citySize; ++x)
            {
                for (int z = 0; z < citySize; ++z)
                {
                    crossings[x, z] = world.CreateEntity();
                    // Crossing [x, z] sits at (100x, 0, 100z); for example, [1, 1] is at (100, 0,
                    // 100).
                    positionPool.CreateComponent(new PositionComponent { position = new float3(x * crossingDistance, 0, z * crossingDistance) }, crossings[x, z]);
                }
            }

            // No two depots are neighbours, so every road has an end that is no depot: its nodeA,
            // where drones are sent.
            var depots = new[] { crossings[1, 1], crossings[citySize - 2, citySize - 2], crossings[citySize - 2, 1] };
            // Each crossing is joined only to its +x and +z neighbour, giving 2 * 8 * 7 = 112
            // roads with no duplicates.
            for (int x = 0; x < citySize; ++x)
            {
                for (int z = 0; z < citySize; ++z)
                {
                    if (x + 1 < citySize) CreateRoad(roadPool, depots, crossings[x, z], crossings[x + 1, z]);
                    if (z + 1 < citySize) CreateRoad(roadPool, depots, crossings[x, z], crossings[x, z + 1]);
                }
            }

            // Created depot by depot, so a depot's square list index equals its depot index. Depot 0
            // is the player's and has suppliers; the others are for sale.
            for (int i = 0; i < depots.Length; ++i)
            {
                var home = positionPool.GetComponents().Read(positionPool.GetIndices().Read(depots[i])).position;
                ushort lots = 0;

                // Only crossings have positions at this point, so this counts the crossings within
                // baseDroneRange other than the depot's own. One exactly 500 away still counts,
                // for example [4, 5] from [1, 1], which is 300 by 400.
                foreach (var crossing in positionPool.GetComponents())
                {
                    var distance = math.distance(home, crossing.position);
                    if (distance > 0 && distance <= gameplayVariables.baseDroneRange) lots++;
                }

                // Every depot gets the same price of 500, the owned one included.
                depotPool.CreateComponent(new DepotComponent
                {
                    owner = i == 0 ? player : Entity.Null,
                    hasSuppliers = (byte)(i == 0 ? 1 : 0),
                    price = 500,
                    lotsinbaserange = lots
                }, depots[i]);
                routeListPool.CreateListComponent(depots[i], 0);
                // Eight default squares, each at level 0 and of type Empty, the enum's first
                // value.
                squareListPool.CreateListComponent(depots[i], squaresPerDepot);
            }

            // The drone, blimp, route, blimp list, line and mesh pools start empty here and are
            // held only by the depot system.
            depotSystem = new DepotSystem(depotPool, positionPool, roadPool, trajectoryPool, new ComponentPool<MeshRendererComponent>(),
                new ComponentPool<MeshRendererComponent>(), new ComponentPool<MeshRendererComponent>(), new ComponentPool<MeshRendererComponent>(),
                pathPool, pathListPool, new ComponentPool<DroneComponent>(), companyPool, new ComponentPool<BlimpComponent>(),
                new ComponentPool<RouteComponent>(), new ListComponentPool<BlimpElement>(), routeListPool, squareListPool,
                new ComponentPool<LineRendererComponent>(), gameplayVariables, player, world);
            // The path system takes the depot system in its constructor, and the depot system
            // receives the path system afterwards through RegisterPathSystem, so they must be
            // built in this order.
            pathSystem = new PathFindingSystem(positionPool, roadPool, trajectoryPool, pathPool, pathListPool, gameplayVariables, depotSystem);
            depotSystem.RegisterPathSystem(pathSystem);
        }

        public void Update()
        {
            // PathFindingSystem.DoUpdate hands drones back through ScheduleDroneUpdate, so running
            // DoDroneUpdate after it means drones handed back this frame are already queued for
            // the drone step.
            depotSystem.DoUpdate(Time.time);
            pathSystem.DoUpdate(Time.time);
            depotSystem.DoDroneUpdate(Time.time);
        }

        public void OnDestroy()
        {
            depotSystem.Dispose();
            pathSystem.Dispose();
        }

        void CreateRoad(ComponentPool<RoadComponent> roadPool, Entity[] depots, Entity a, Entity b)
        {
            // For example, a road from depot [1, 1] to [2, 1] becomes nodeA [2, 1] and nodeB [1,
            // 1].
            var road = System.Array.IndexOf(depots, a) < 0 ? new RoadComponent { nodeA = a, nodeB = b } : new RoadComponent { nodeA = b, nodeB = a };
            roadPool.CreateComponent(road, world.CreateEntity());
        }
    }
}
