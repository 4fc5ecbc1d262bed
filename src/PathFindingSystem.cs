using System.Collections.Generic;
using DroneDepot.ECS;
using DroneDepot.Utility.Native;
using Unity.Collections;
using Unity.Mathematics;

namespace DroneDepot
{
    /// <summary>
    /// Flies drones along the roads node by node. Each drone is queued for the time it reaches the
    /// next node of its path list; at its destination it is handed back to DepotSystem.
    /// </summary>
    public class PathFindingSystem
    {
        ComponentPool<PositionComponent> positionPool;
        ComponentPool<RoadComponent> roadPool;
        ComponentPool<TrajectoryComponent> trajectoryPool;
        ComponentPool<PathComponent> pathPool;
        ListComponentPool<PathNodeElement> pathListPool;

        GameplayVariables gameplayVariables;
        DepotSystem depotSystem;

        /// <summary>
        /// Drones keyed by the time they reach their next node.
        /// </summary>
        NativePriorityQueue<Entity> scheduleQueue;

        readonly int queuesize = 64;

        public PathFindingSystem(ComponentPool<PositionComponent> positionPool, ComponentPool<RoadComponent> roadPool,
            ComponentPool<TrajectoryComponent> trajectoryPool, ComponentPool<PathComponent> pathPool, ListComponentPool<PathNodeElement> pathListPool,
            GameplayVariables gameplayVariables, DepotSystem depotSystem)
        {
            this.positionPool = positionPool;
            this.roadPool = roadPool;
            this.trajectoryPool = trajectoryPool;
            this.pathPool = pathPool;
            this.pathListPool = pathListPool;
            this.gameplayVariables = gameplayVariables;
            this.depotSystem = depotSystem;

            scheduleQueue = new NativePriorityQueue<Entity>(queuesize, Allocator.Persistent);
        }

        public void Dispose()
        {
            scheduleQueue.Dispose();
        }

        public void ScheduleComponent(Entity drone, float time)
        {
            scheduleQueue.Push(drone, time);
        }

        /// <summary>
        /// Handles every drone due strictly before time, at the time it was due.
        /// </summary>
        public void DoUpdate(float time)
        {
            while (scheduleQueue.Length > 0 && scheduleQueue.TopPriority() < time)
            {
                var t = scheduleQueue.TopPriority();
                var drone = scheduleQueue.Pop();

                var p_paths = pathPool.GetComponents();
                var path_index = pathPool.GetIndices().Read(drone);
                var path = p_paths.Read(path_index);
                var pathList = pathListPool.GetComponents();
                var list_index = pathListPool.GetIndices().Read(drone);

                var node = pathList.Read(list_index, path.step).node;
                var position = Position(node);
                positionPool.GetComponents().Write(positionPool.GetIndices().Read(drone), new PositionComponent { position = position });

                if (node == path.destination)
                {
                    depotSystem.ScheduleDroneUpdate(drone, t);
                    continue;
                }

                // The list ends short of the destination: it becomes the way there from this node.
                if (path.step + 1 >= pathList.GetListLength(list_index))
                {
                    var way = FindPath(node, path.destination, path.range);

                    // No way within range: the drone stops here and DepotSystem removes it.
                    if (way == null)
                    {
                        path.destination = node;
                        p_paths.Write(path_index, path);
                        depotSystem.ScheduleDroneUpdate(drone, t);
                        continue;
                    }

                    while (pathList.GetListLength(list_index) > 0)
                        pathList.RemoveElement(list_index, 0);

                    foreach (var wayNode in way)
                        pathList.Append(list_index, new PathNodeElement { node = wayNode });

                    path.step = 0;
                }

                path.step++;
                p_paths.Write(path_index, path);

                var next = Position(pathList.Read(list_index, path.step).node);
                var arrival = t + math.distance(position, next) / gameplayVariables.droneSpeed;

                trajectoryPool.GetComponents().Write(trajectoryPool.GetIndices().Read(drone), new TrajectoryComponent
                {
                    start = new float4(position, t),
                    end = new float4(next, arrival)
                });

                scheduleQueue.Push(drone, arrival);
            }
        }

        float3 Position(Entity node)
        {
            return positionPool.GetComponents().Read(positionPool.GetIndices().Read(node)).position;
        }

        /// <summary>
        /// Shortest way along the roads from start to goal, both included, through nodes within
        /// range of start in a straight line; null when there is none.
        /// </summary>
        List<Entity> FindPath(Entity start, Entity goal, float range)
        {
            var origin = Position(start);
            var roads = new List<RoadComponent>();

            foreach (var road in roadPool.GetComponents())
            {
                if (math.distance(origin, Position(road.nodeA)) <= range && math.distance(origin, Position(road.nodeB)) <= range)
                    roads.Add(road);
            }

            var distances = new Dictionary<Entity, float> { [start] = 0 };
            var previous = new Dictionary<Entity, Entity>();
            var open = new NativePriorityQueue<Entity>(queuesize, Allocator.Persistent);
            open.Push(start, 0);

            while (open.Length > 0)
            {
                var distance = open.TopPriority();
                var node = open.Pop();

                if (node == goal)
                    break;

                // A node queued again on a shorter way leaves its older entry behind.
                if (distance > distances[node])
                    continue;

                var here = Position(node);
                foreach (var road in roads)
                {
                    var next = road.nodeA == node ? road.nodeB : road.nodeB == node ? road.nodeA : Entity.Null;
                    if (next == Entity.Null)
                        continue;

                    var nextDistance = distance + math.distance(here, Position(next));

                    if (!distances.TryGetValue(next, out var known) || nextDistance < known)
                    {
                        distances[next] = nextDistance;
                        previous[next] = node;
                        open.Push(next, nextDistance);
                    }
                }
            }

            open.Dispose();

            if (!previous.ContainsKey(goal))
                return null;

            var way = new List<Entity> { goal };
            while (way[0] != start)
                way.Insert(0, previous[way[0]]);

            return way;
        }
    }
}
