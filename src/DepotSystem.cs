/*
 * Runs the depot economy of a drone-delivery game on shared component pools. Each DoUpdate tick
 * turns every depot's squares into drone, blimp-load and research rates, charges upkeep to the
 * owner's company, loads blimps across the depot's routes in turn and launches drones toward
 * random road nodes within range. Timed events go through a priority queue keyed by time: drones,
 * blimps and short-lived blip markers are pushed with a deadline, and DoDroneUpdate pops each due
 * entity and advances it according to the components it still has. Player actions (buying depots,
 * building or upgrading squares, adding or removing routes and blimps, choosing research) edit the
 * same pools after a money check. PopulateData and PopulateCompanyData read those pools into UI
 * structures. RegisterPathSystem must be called before any drone is spawned or delivered, and
 * Dispose releases the queue.
 */
using UnityEngine;
using DroneDepot;
using DroneDepot.ECS;
using DroneDepot.CityProto;
using DroneDepot.Utility.Native;
using Unity.Mathematics;

namespace DroneDepot
{
    public class DepotSystem
    {
        ComponentPool<DepotComponent> depotPool;
        ComponentPool<PositionComponent> positionPool;
        ComponentPool<RoadComponent> roadPool;

        ComponentPool<TrajectoryComponent> trajectoryPool;

        /// <summary>
        /// meshPool marks drones still carrying a delivery. On delivery DoDroneUpdate moves the
        /// drone into meshPoolFaded and spawns a separate blip entity in blipPool at the drop
        /// point; meshPoolBlimps holds the blimps' renderers.
        /// </summary>
        ComponentPool<MeshRendererComponent> meshPool;
        ComponentPool<MeshRendererComponent> meshPoolFaded;
        ComponentPool<MeshRendererComponent> blipPool;
        ComponentPool<MeshRendererComponent> meshPoolBlimps;

        ComponentPool<PathComponent> pathPool;
        ListComponentPool<PathNodeElement> pathListPool;

        ComponentPool<DroneComponent> dronePool;
        ComponentPool<CompanyComponent> companyPool;

        ComponentPool<BlimpComponent> blimpPool;
        ComponentPool<RouteComponent> routePool;

        /// <summary>
        /// blimpListPool is keyed by route entity and lists that route's blimps. routeListPool is
        /// keyed by depot entity and lists the routes whose home is that depot. squareListPool
        /// holds each depot's squares.
        /// </summary>
        ListComponentPool<BlimpElement> blimpListPool;
        ListComponentPool<RouteElement> routeListPool;
        ListComponentPool<DepotSquareElement> squareListPool;

        ComponentPool<LineRendererComponent> linePool;

        World world;

        /// <summary>
        /// Fixed seed, so the sequence of roads picked for spawned drones repeats from run to run.
        /// </summary>
        Unity.Mathematics.Random random = new Unity.Mathematics.Random(839198);

        GameplayVariables gameplayVariables;

        Entity player;
        /// <summary>
        /// Set by RegisterPathSystem; used when a drone is spawned and when a drone turns for home
        /// after delivering.
        /// </summary>
        PathFindingSystem pathSystem;

		/// <summary>
		/// Time of the previous DoUpdate call. It starts at 0, so the first call's dt is the whole
		/// currentTime.
		/// </summary>
		float lastTime;

        /// <summary>
        /// Holds drones, blimps in flight and blip markers, each with the time it next needs
        /// handling; DoDroneUpdate pops entries while the top deadline is before the current time.
        /// </summary>
        NativePriorityQueue<Entity> scheduleQueue;

        /// <summary>
        /// Initial capacity handed to the queue.
        /// </summary>
        readonly int queuesize = 64;

		public DepotSystem(ComponentPool<DepotComponent> depotPool, ComponentPool<PositionComponent> positionPool,
            ComponentPool<RoadComponent> roadPool, ComponentPool<TrajectoryComponent> trajectoryPool, ComponentPool<MeshRendererComponent> meshPool,
            ComponentPool<MeshRendererComponent> meshPoolFaded, ComponentPool<MeshRendererComponent> blipPool, ComponentPool<MeshRendererComponent> meshPoolBlimps,
            ComponentPool<PathComponent> pathPool, ListComponentPool<PathNodeElement> pathListPool, ComponentPool<DroneComponent> dronePool,
            ComponentPool<CompanyComponent> companyPool, ComponentPool<BlimpComponent> blimpPool, ComponentPool<RouteComponent> routePool,
            ListComponentPool<BlimpElement> blimpListPool, ListComponentPool<RouteElement> routeListPool, ListComponentPool<DepotSquareElement> squareListPool,
            ComponentPool<LineRendererComponent> linePool, GameplayVariables gameplayVariables, Entity player, World world)
        {
            this.depotPool = depotPool;
            this.positionPool = positionPool;
            this.roadPool = roadPool;
            this.trajectoryPool = trajectoryPool;
            this.meshPool = meshPool;
            this.meshPoolFaded = meshPoolFaded;
            this.blipPool = blipPool;
            this.meshPoolBlimps = meshPoolBlimps;
            this.pathPool = pathPool;
            this.pathListPool = pathListPool;
            this.dronePool = dronePool;
            this.companyPool = companyPool;
            this.blimpPool = blimpPool;
            this.routePool = routePool;
            this.blimpListPool = blimpListPool;
            this.routeListPool = routeListPool;
            this.squareListPool = squareListPool;
            this.linePool = linePool;
            this.world = world;
            this.gameplayVariables = gameplayVariables;
            this.player = player;

            this.lastTime = 0;

            // Persistent native allocation, so Dispose must be called to release it.
            scheduleQueue = new NativePriorityQueue<Entity>(queuesize, Unity.Collections.Allocator.Persistent);
        }

        /// <summary>
        /// Must run before DoUpdate spawns a drone or DoDroneUpdate handles a delivery, since both
        /// call into pathSystem.
        /// </summary>
        public void RegisterPathSystem(PathFindingSystem pathSystem)
        {
            this.pathSystem = pathSystem;
        }

        public void Dispose()
        {
            scheduleQueue.Dispose();
        }

        /// <summary>
        /// An entity can be pushed again after it is popped, which is how drones and blimps
        /// schedule their next step.
        /// </summary>
        public void ScheduleDroneUpdate(Entity drone, float deadline)
        {
            scheduleQueue.Push(drone, deadline);
        }

        /// <summary>
        /// id is the depot's component index, not its entity. Ownership passes only if the buyer's
        /// company holds at least the price, e.g. money 500 and price 300 leaves 200; otherwise
        /// nothing changes.
        /// </summary>
        public void BuyDepot(int id, Entity buyer)
        {
            var depot = depotPool.GetComponents().Read(new ComponentIndex<DepotComponent>(id));
            var buyersCompanyIndex = companyPool.GetIndices().Read(buyer);
            var company = companyPool.GetComponents();
            var buyersCompany = company.Read(buyersCompanyIndex);

            if (buyersCompany.money >= depot.price)
            {
                depot.owner = buyer;
                depotPool.GetComponents().Write(new ComponentIndex<DepotComponent>(id), depot);
                buyersCompany.money -= depot.price;
                company.Write(buyersCompanyIndex, buyersCompany);

            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// id packs depot and slot as depotIndex * 128 + slot, the form PopulateData gives square
        /// ids; e.g. id 389 is depot 3, slot 5. It always acts on the player's company, whoever
        /// owns the depot.
        /// </summary>
        public void UpgradeSquare(int id)
        {
            var p_depotList = squareListPool.GetComponents();
            var p_company = companyPool.GetComponents();

            var companyIndex = companyPool.GetIndices().Read(player);

            // The depot index is used directly as the square list index, so square lists must
            // share the depots' numbering.
            var depotIndex = new ComponentIndex<DepotSquareElement>(id / 128);
            var index = id % 128;

            var square = p_depotList.Read(depotIndex, index);
            var company = p_company.Read(companyIndex);

            // A square can be raised only while its level is below the company's researched level
            // for that kind and the company can pay that kind's price. E.g. with dpsLevel 2 a Dps
            // square can go from 1 to 2 but no further.
            switch (square.type)
            {
                case SquareType.Empty:
                    Debug.Log("Cannot upgrade empty square");
                    break;

                case SquareType.Dps:
                {
                    if (square.level < company.dpsLevel)
                    {
                        if (company.money >= gameplayVariables.dpsGeneratorPrice)
                        {
                            square.level++;
                            company.money -= gameplayVariables.dpsGeneratorPrice;
                        } else
                        {
                            Debug.Log("Not enough money");
                        }
                    } else
                    {
                        Debug.Log("Already at max level allowed by technologgy");
                    }
                    break;
                }

                case SquareType.BlimpDps:
                {
                    if (square.level < company.bpsLevel)
                    {
                        if (company.money >= gameplayVariables.blimpBpsGeneratorPrice)
                        {
                            square.level++;
                            company.money -= gameplayVariables.blimpBpsGeneratorPrice;
                        } else
                        {
                            Debug.Log("Not enough money");
                        }
                    } else
                    {
                        Debug.Log("Already at max level allowed by technologgy");
                    }
                    break;
                }

                case SquareType.Research:
                {
                    if (square.level < company.researchLevel)
                    {
                        if (company.money >= gameplayVariables.researchGeneratorPrice)
                        {
                            square.level++;
                            company.money -= gameplayVariables.researchGeneratorPrice;
                        } else
                        {
                            Debug.Log("Not enough money");
                        }
                    } else
                    {
                        Debug.Log("Already at max level allowed by technologgy");
                    }
                    break;
                }
            }

            // Both values are written back in every case, unchanged when the upgrade was refused
            // or the square is Empty.
            p_depotList.Write(depotIndex, index, square);
            p_company.Write(companyIndex, company);
        }

        /// <summary>
        /// Places a level-0 Dps square in the first Empty slot of depot id and charges the depot's
        /// owner, not the player. The price is checked before the slot search but taken only when
        /// an Empty slot is found, so a full depot costs nothing.
        /// </summary>
        public void BuildDPS(int id)
        {
            var p_depotList = squareListPool.GetComponents();
            var p_depots = depotPool.GetComponents();
            var depotIndex = new ComponentIndex<DepotComponent>(id);
            var p_company = companyPool.GetComponents();
            // The same id serves as both the depot index and the square list index.
            var indexList = new ComponentIndex<DepotSquareElement>(id);

            var depot = p_depots.Read(depotIndex);
            var companyIndex = companyPool.GetIndices().Read(depot.owner);
            var company = p_company.Read(companyIndex);


            if (gameplayVariables.dpsGeneratorPrice <= company.money)
            {
                var count = p_depotList.GetListLength(indexList);
                for (int i = 0; i < count; ++i)
                {
                    if (p_depotList.Read(indexList, i).type == SquareType.Empty)
                    {
                        p_depotList.Write(indexList, i, new DepotSquareElement { level = 0, type = SquareType.Dps });
                        company.money -= gameplayVariables.dpsGeneratorPrice;
                        p_company.Write(companyIndex, company);
                        break;
                    }
                }
                // depot is not changed in this method; the write stores the same value back.
                p_depots.Write(depotIndex, depot);
            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// Same as BuildDPS but places a BlimpDps square at blimpBpsGeneratorPrice. DoUpdate takes
        /// that square's output away from drones and uses it to load blimps.
        /// </summary>
        public void BuildBPS(int id)
        {
            var p_depotList = squareListPool.GetComponents();
            var p_depots = depotPool.GetComponents();
            var depotIndex = new ComponentIndex<DepotComponent>(id);
            var p_company = companyPool.GetComponents();
            var indexList = new ComponentIndex<DepotSquareElement>(id);

            var depot = p_depots.Read(depotIndex);
            var companyIndex = companyPool.GetIndices().Read(depot.owner);
            var company = p_company.Read(companyIndex);


            if (gameplayVariables.blimpBpsGeneratorPrice <= company.money)
            {
                var count = p_depotList.GetListLength(indexList);
                for (int i = 0; i < count; ++i)
                {
                    if (p_depotList.Read(indexList, i).type == SquareType.Empty)
                    {
                        p_depotList.Write(indexList, i, new DepotSquareElement { level = 0, type = SquareType.BlimpDps });
                        company.money -= gameplayVariables.blimpBpsGeneratorPrice;
                        p_company.Write(companyIndex, company);
                        break;
                    }
                }
                p_depots.Write(depotIndex, depot);
            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// Same as BuildDPS but places a Research square at researchGeneratorPrice.
        /// </summary>
        public void BuildResearch(int id)
        {
            var p_depotList = squareListPool.GetComponents();
            var p_depots = depotPool.GetComponents();
            var depotIndex = new ComponentIndex<DepotComponent>(id);
            var p_company = companyPool.GetComponents();
            var indexList = new ComponentIndex<DepotSquareElement>(id);

            var depot = p_depots.Read(depotIndex);
            var companyIndex = companyPool.GetIndices().Read(depot.owner);
            var company = p_company.Read(companyIndex);

            if (gameplayVariables.researchGeneratorPrice <= company.money)
            {
                var count = p_depotList.GetListLength(indexList);
                for (int i = 0; i < count; ++i)
                {
                    if (p_depotList.Read(indexList, i).type == SquareType.Empty)
                    {
                        p_depotList.Write(indexList, i, new DepotSquareElement { level = 0, type = SquareType.Research });
                        company.money -= gameplayVariables.researchGeneratorPrice;
                        p_company.Write(companyIndex, company);
                        break;
                    }
                }
                p_depots.Write(depotIndex, depot);
            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// route is the route entity's ID, as PopulateData reports it. The blimp is created before
        /// the player is charged, and it starts parked at the route's home.
        /// </summary>
        public void AddBlimp(int route)
        {
            var companyIndex = companyPool.GetIndices().Read(player);
            var company = companyPool.GetComponents();
            var playerCompany = company.Read(companyIndex);

            if (gameplayVariables.blimpPrice <= playerCompany.money)
            {
                var blimpRoute = new Entity(route);
                // Time.time stamps the start of the parked blimp's trajectory.
                CreateBlimp(blimpRoute, Time.time);

                playerCompany.money -= gameplayVariables.blimpPrice;
                company.Write(companyIndex, playerCompany);
            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// route is the route entity's ID. When one blimp is left, removing it tears down the whole
        /// route; otherwise one blimp is chosen by the order below. Nothing is refunded. Queue
        /// entries for a removed blimp are not taken out, but DoDroneUpdate drops entities that
        /// have none of its components.
        /// </summary>
        public void RemoveBlimp(int route)
        {
            var routeEntity = new Entity(route);
            var routeIndex = routePool.GetIndices().Read(routeEntity);
            var route_p = routePool.GetComponents();
            var routeComp = route_p.Read(routeIndex);

            var listIndex = blimpListPool.GetIndices().Read(routeEntity);
            var home_list = routeListPool.GetIndices().Read(routeComp.home);
            var blimpListPool_p = blimpListPool.GetComponents();
            var routeList_p = routeListPool.GetComponents();

            // A count of 1 removes the route: it is dropped from the home depot's route list, then
            // its only blimp is destroyed, and finally the route's components and entity.
            if (blimpListPool_p.GetListLength(listIndex) <= 1)
            {
                for (int i = 0; i < routeList_p.GetListLength(home_list); ++i)
                {
                    if (routeList_p.Read(home_list, i).entity == routeEntity)
                    {
                        routeList_p.RemoveElement(home_list, i);
                        break;
                    }
                }

                // Element 0 is the route's last remaining blimp.
                var removeEntity = blimpListPool_p.Read(listIndex, 0).entity;

                blimpPool.DestroyComponent(removeEntity);
                meshPoolBlimps.DestroyComponent(removeEntity);
                trajectoryPool.DestroyComponent(removeEntity);
                positionPool.DestroyComponent(removeEntity);

                blimpListPool.DestroyListComponent(routeEntity);
                routePool.DestroyComponent(routeEntity);

                linePool.DestroyComponent(routeEntity);

                world.DestroyEntity(routeEntity);
            } else
            {
                var count = blimpListPool_p.GetListLength(listIndex);
                var blimpComps = blimpPool.GetComponents();

                // Preference order: first a blimp parked at home with nothing loaded that is not
                // loading, then a blimp flying back, and finally the first blimp in the list
                // regardless of state.
                for (int i = 0; i < count; ++i)
                {
                    var e = blimpListPool_p.Read(listIndex, i).entity;
                    var blimp_index = blimpPool.GetIndices().Read(e);
                    var blimp = blimpComps.Read(blimp_index);

                    // outgoing > 0 with nothing loaded is a blimp parked at home, as set on
                    // arriving home in DoDroneUpdate, so removing it loses no cargo.
                    if (blimp.outgoing > 0 && blimp.loadedDeliveries == 0 && e != routeComp.loadingBlimp)
                    {
                        blimpListPool_p.RemoveElement(listIndex, i);
                        blimpPool.DestroyComponent(e);
                        meshPoolBlimps.DestroyComponent(e);
                        trajectoryPool.DestroyComponent(e);
                        positionPool.DestroyComponent(e);
                        return;
                    }
                }

                // Second choice: a blimp flying home, which has already unloaded at the
                // destination.
                for (int i = 0; i < count; ++i)
                {
                    var e = blimpListPool_p.Read(listIndex, i).entity;
                    var blimp_index = blimpPool.GetIndices().Read(e);

                    if (blimpComps.Read(blimp_index).outgoing == 0)
                    {
                        blimpListPool_p.RemoveElement(listIndex, i);
                        blimpPool.DestroyComponent(e);
                        meshPoolBlimps.DestroyComponent(e);
                        trajectoryPool.DestroyComponent(e);
                        positionPool.DestroyComponent(e);
                        return;
                    }
                }

                // Last resort: the first blimp in the list, whatever it is carrying; its loaded
                // deliveries go with it.
                var entity = blimpListPool_p.Read(listIndex, 0).entity;
                blimpListPool_p.RemoveElement(listIndex, 0);

                blimpPool.DestroyComponent(entity);
                meshPoolBlimps.DestroyComponent(entity);
                trajectoryPool.DestroyComponent(entity);
                positionPool.DestroyComponent(entity);

                // A removed loading blimp leaves the loading to the next blimp that comes home.
                if (entity == routeComp.loadingBlimp)
                {
                    routeComp.loadingBlimp = Entity.Null;
                    route_p.Write(routeIndex, routeComp);
                }
            }
        }

        /// <summary>
        /// home and destination are depot component indices. Each call costs blimpPrice and adds
        /// one blimp. The check compares the two depots' owners with each other, and the player is
        /// charged only once it passes.
        /// </summary>
        public void AddRoute(int home, int destination)
        {
            var companyIndex = companyPool.GetIndices().Read(player);
            var company = companyPool.GetComponents();
            var playerCompany = company.Read(companyIndex);
            if (gameplayVariables.blimpPrice <= playerCompany.money)
            {
                var depotList = depotPool.GetComponents();
                var routeList = routeListPool.GetComponents();

                var depotInd1 = new ComponentIndex<DepotComponent>(home);
                var depotInd2 = new ComponentIndex<DepotComponent>(destination);

                var depot1 = depotList.Read(depotInd1);
                var depot2 = depotList.Read(depotInd2);

                var depotEntity1 = depotPool.GetEntities().Read(depotInd1);
                var ind = routeListPool.GetIndices().Read(depotEntity1);

                if (depot1.owner == depot2.owner)
                {
                    playerCompany.money -= gameplayVariables.blimpPrice;
                    company.Write(companyIndex, playerCompany);

                    var depotEntity2 = depotPool.GetEntities().Read(depotInd2);

                    bool found = false;
                    var newRoute = Entity.Null;

                    // Looks for an existing route from this home to this destination, so repeated
                    // calls add blimps to the same route.
                    for (int i = 0; i < routeList.GetListLength(ind); ++i)
                    {
                        newRoute = routeList.Read(ind, i).entity;
                        var routeComp = routePool.GetComponents();

                        if (routeComp.Read(routePool.GetIndices().Read(newRoute)).destination == depotEntity2)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // A new route is listed only under its home depot, so only the home
                        // depot's BlimpDps output loads it in DoUpdate.
                        newRoute = world.CreateEntity();

                        var posPool = positionPool.GetComponents();
                        var posInd = positionPool.GetIndices();

                        var posHome = posPool.Read(posInd.Read(depotEntity1));
                        var posDest = posPool.Read(posInd.Read(depotEntity2));

                        // distance is the straight-line distance between the two depots; DoUpdate
                        // and DoDroneUpdate divide it by blimpSpeed to get flight time.
                        var routeComp = new RouteComponent
                        {
                            home = depotEntity1,
                            destination = depotEntity2,
                            distance = math.distance(posHome.position, posDest.position)
                        };

                        var lineComp = new LineRendererComponent
                        {
                            positionA = posHome.position,
                            positionB = posDest.position
                        };

                        routePool.CreateComponent(routeComp, newRoute);
                        linePool.CreateComponent(lineComp, newRoute);
                        // Starts with an empty blimp list; CreateBlimp below appends to it and
                        // makes the new blimp the route's loading blimp.
                        blimpListPool.CreateListComponent(newRoute, 0);

                        routeList.Append(ind, new RouteElement { entity = newRoute });
                        // depot1 is unchanged; the write stores the same value back.
                        depotList.Write(depotInd1, depot1);
                    }

                    CreateBlimp(newRoute, Time.time);
                } else
                {
                    Debug.Log("Invalid route: Depot not owned");
                }
            } else
            {
                Debug.Log("Not enough money");
            }
        }

        /// <summary>
        /// Changes which field DoUpdate adds research to. Each field keeps its own progress, so
        /// switching does not lose what was gathered. Ids 0 to 5 match the fields in
        /// PopulateCompanyData and the switch in DoUpdate.
        /// </summary>
        public void ChooseResearch(ushort id, Entity company)
        {
            var p_company = companyPool.GetComponents();
            var companyIndex = companyPool.GetIndices().Read(company);
            var companyComp = p_company.Read(companyIndex);

            companyComp.researching = id;
            p_company.Write(companyIndex, companyComp);
        }

        /// <summary>
        /// Builds the research panel and the header for player from the player's company component
        /// and the depots the player owns; nothing is written to the pools.
        /// </summary>
        public void PopulateCompanyData(out CityHeaderData header, out ResearchData research, Entity player)
        {
            var companyIndex = companyPool.GetIndices().Read(player);
            var company = companyPool.GetComponents();
            var playerCompany = company.Read(companyIndex);

            research = new ResearchData
            {
                fields = new ResearchFieldData[6]
            };

            research.fields[0].id = 0;
            research.fields[0].name = "Increase Drone Range";
            // Range is shown as (level * per-level + base) * 0.01 with a km label; e.g. base 500,
            // 100 per level and level 2 give 7km.
            research.fields[0].curValue = ((playerCompany.droneRangeLevel * gameplayVariables.droneRangePerLevel + gameplayVariables.baseDroneRange) * 0.01f) + "km";
            research.fields[0].nextValue = (((playerCompany.droneRangeLevel + 1) * gameplayVariables.droneRangePerLevel + gameplayVariables.baseDroneRange) * 0.01f) + "km";
            research.fields[0].curResearch = playerCompany.droneRangeResearch;
            // The goal is base time * exponent^level, the same threshold DoUpdate uses to level
            // up; e.g. base 100, exponent 2 and level 3 give 800.
            research.fields[0].goalResearch = gameplayVariables.baseRangeResearchTime * math.pow(gameplayVariables.rangeResearchExponent, playerCompany.droneRangeLevel);
            research.fields[0].isActive = playerCompany.researching == 0;

            research.fields[1].id = 1;
            research.fields[1].name = "Increase DPS Generator Max";
            research.fields[1].curValue = (playerCompany.dpsLevel * gameplayVariables.DPSPerLevel + gameplayVariables.baseDPS) + "";
            research.fields[1].nextValue = ((1 + playerCompany.dpsLevel) * gameplayVariables.DPSPerLevel + gameplayVariables.baseDPS) + "";
            research.fields[1].curResearch = playerCompany.dpsResearch;
            research.fields[1].goalResearch = gameplayVariables.baseDPSResearchTime * math.pow(gameplayVariables.dpsResearchExponent, playerCompany.dpsLevel);
            research.fields[1].isActive = playerCompany.researching == 1;

            research.fields[2].id = 2;
            research.fields[2].name = "Increase Blimp DPS Generator Max";
            research.fields[2].curValue = (playerCompany.bpsLevel * gameplayVariables.BlimpDPSPerLevel + gameplayVariables.baseBlimpDPS) + "";
            research.fields[2].nextValue = ((1 + playerCompany.bpsLevel) * gameplayVariables.BlimpDPSPerLevel + gameplayVariables.baseBlimpDPS) + "";
            research.fields[2].curResearch = playerCompany.bpsResearch;
            research.fields[2].goalResearch = gameplayVariables.baseBpsResearchTime * math.pow(gameplayVariables.bpsResearchExponent, playerCompany.bpsLevel);
            research.fields[2].isActive = playerCompany.researching == 2;

            research.fields[3].id = 3;
            research.fields[3].name = "Increase Research Generator Max";
            research.fields[3].curValue = (playerCompany.researchLevel * gameplayVariables.researchSpeedPerLevel + gameplayVariables.baseResearchSpeed) + "";
            research.fields[3].nextValue = ((playerCompany.researchLevel + 1) * gameplayVariables.researchSpeedPerLevel + gameplayVariables.baseResearchSpeed) + "";
            research.fields[3].curResearch = playerCompany.researchResearch;
            research.fields[3].goalResearch = gameplayVariables.baseRpsResearchTime * math.pow(gameplayVariables.rpsResearchExponent, playerCompany.researchLevel);
            research.fields[3].isActive = playerCompany.researching == 3;

            research.fields[4].id = 4;
            research.fields[4].name = "Decrease Generator Upkeep";
            // Upkeep is shown as a percentage of the unreduced rate, 100 / factor^level; e.g.
            // factor 2 at level 2 gives 25%, matching the division in DoUpdate.
            research.fields[4].curValue = (100f / math.pow(gameplayVariables.upKeepLogarithmPerLevel, playerCompany.upkeepLevel)) + "%";
            research.fields[4].nextValue = (100f / math.pow(gameplayVariables.upKeepLogarithmPerLevel, playerCompany.upkeepLevel + 1)) + "%";
            research.fields[4].curResearch = playerCompany.upkeepResearch;
            research.fields[4].goalResearch = gameplayVariables.baseUpkeepResearchTime * math.pow(gameplayVariables.upkeepResearchExponent, playerCompany.upkeepLevel);
            research.fields[4].isActive = playerCompany.researching == 4;

            research.fields[5].id = 5;
            research.fields[5].name = "Increase Blimp Capacity";
            research.fields[5].curValue = (playerCompany.blimpCapacityLevel * gameplayVariables.blimpCapacityPerLevel + gameplayVariables.baseBlimpCapacity) + "";
            research.fields[5].nextValue = ((1 + playerCompany.blimpCapacityLevel) * gameplayVariables.blimpCapacityPerLevel + gameplayVariables.baseBlimpCapacity) + "";
            research.fields[5].curResearch = playerCompany.blimpCapacityResearch;
            research.fields[5].goalResearch = gameplayVariables.baseCapacityResearchTime * math.pow(gameplayVariables.capacityResearchExponent, playerCompany.blimpCapacityLevel);
            research.fields[5].isActive = playerCompany.researching == 5;

            // Header data
            var p_depots = depotPool.GetComponents();
            var profit = 0f;
            var drones = 0f;
            var research_ps = 0f;
            var upkeep = 0f;

            // Each delivery pays its owner 1 money in DoDroneUpdate, so localDps is also income
            // per second and profit is localDps minus upkeep. The drones total sums the same
            // localDps.
            foreach (var depot in p_depots)
            {
                if (depot.owner == player)
                {
                    profit += depot.localDps;
                    drones += depot.localDps;
                    research_ps += depot.rps;
                    upkeep += depot.upkeep;
                }
            }

            var research_progress = 0f;

            // If researching is not 0 to 5, nothing is researched: progress stays 0 and
            // isResearching is false.
            switch (playerCompany.researching)
            {
                case 0:
                    research_progress = playerCompany.droneRangeResearch / (gameplayVariables.baseRangeResearchTime * math.pow(gameplayVariables.rangeResearchExponent, playerCompany.droneRangeLevel));
                    break;

                case 1:
                    research_progress = playerCompany.dpsResearch / (gameplayVariables.baseDPSResearchTime * math.pow(gameplayVariables.dpsResearchExponent, playerCompany.dpsLevel));
                    break;

                case 2:
                    research_progress = playerCompany.bpsResearch / (gameplayVariables.baseBpsResearchTime * math.pow(gameplayVariables.bpsResearchExponent, playerCompany.bpsLevel));
                    break;

                case 3:
                    research_progress = playerCompany.researchResearch / (gameplayVariables.baseRpsResearchTime * math.pow(gameplayVariables.rpsResearchExponent, playerCompany.researchLevel));
                    break;

                case 4:
                    research_progress = playerCompany.upkeepResearch / (gameplayVariables.baseUpkeepResearchTime * math.pow(gameplayVariables.upkeepResearchExponent, playerCompany.upkeepLevel));
                    break;

                case 5:
                    research_progress = playerCompany.blimpCapacityResearch / (gameplayVariables.baseCapacityResearchTime * math.pow(gameplayVariables.capacityResearchExponent, playerCompany.blimpCapacityLevel));
                    break;
            }

            // The cast to int drops the fractional part of money. isResearching is true only for
            // researching 0 to 5.
            header = new CityHeaderData
            {
                money = (int)playerCompany.money,
                isResearching = playerCompany.researching <= 5,
                profitPerSec = profit - upkeep,
                dronesPerSec = drones,
                researchPerSec = research_ps,
                researchProgress = research_progress
            };
        }

        /// <summary>
        /// One entry per depot, stored at its component index, so the indices are expected to run
        /// from 0 to depotPool.Length - 1.
        /// </summary>
        public void PopulateData(out DepotData[] depotData, Entity player)
        {
            depotData = new DepotData[depotPool.Length];
            var companyIndex = companyPool.GetIndices().Read(player);
            var company = companyPool.GetComponents();
            var playerCompany = company.Read(companyIndex);

            // Iterating the pool yields component indices, not components.
            foreach (var depot_index in depotPool)
            {
                var entity = depotPool.GetEntities().Read(depot_index);
                var pos_index = positionPool.GetIndices().Read(entity);
                var p_depots = depotPool.GetComponents();
                var position = positionPool.GetComponents().Read(pos_index);
                var depot = p_depots.Read(depot_index);
                var squareListInd = squareListPool.GetIndices().Read(entity);

                depotData[depot_index.value] = default;

                depotData[depot_index.value].id = (uint)depot_index.value;
                depotData[depot_index.value].name = string.Format("Depot #{0}", depot_index.value);
                depotData[depot_index.value].isOwned = depot.owner == player;
                depotData[depot_index.value].hasSuppliers = depot.hasSuppliers > 0;
                depotData[depot_index.value].lotsInRange = depot.lotsinrange;
                // This array is replaced below by one sized to the actual square count.
                depotData[depot_index.value].squares = new SquareData[squareListInd.value];
                depotData[depot_index.value].price = depot.price;
                depotData[depot_index.value].position = new Vector2(position.position.x, position.position.z);
                depotData[depot_index.value].availableDps = depot.availableDeliveries;
                depotData[depot_index.value].generatedDps = depot.generatedDps;
                // Demand is lotsinrange * demandPerLot, the same cap DoUpdate puts on localDps.
                depotData[depot_index.value].demandDps = depot.lotsinrange * gameplayVariables.demandPerLot;
                depotData[depot_index.value].localDps = depot.localDps;
                depotData[depot_index.value].blimpDps = depot.bps;
                depotData[depot_index.value].rps = depot.rps;
                depotData[depot_index.value].upkeep = depot.upkeep;

                var p_squareList = squareListPool.GetComponents();
                var count = p_squareList.GetListLength(squareListInd);

                depotData[depot_index.value].squares = new SquareData[count];

                for (int i = 0; i < count; ++i)
                {
                    var square = p_squareList.Read(squareListInd, i);
                    // The square id encodes depot index * 128 + slot, which UpgradeSquare decodes.
                    depotData[depot_index.value].squares[i].id = (uint)(depot_index.value * 128 + i);
                    depotData[depot_index.value].squares[i].type = square.type;

                    // Power uses the same base + level * per-level formulas as DoUpdate; Empty
                    // squares keep the default 0.
                    switch (square.type)
                    {
                        case SquareType.Dps:
                        {
                            depotData[depot_index.value].squares[i].power = gameplayVariables.baseDPS + square.level * gameplayVariables.DPSPerLevel;
                            break;
                        }

                        case SquareType.BlimpDps:
                        {
                            depotData[depot_index.value].squares[i].power = gameplayVariables.baseBlimpDPS + square.level * gameplayVariables.BlimpDPSPerLevel;
                            break;
                        }

                        case SquareType.Research:
                        {
                            depotData[depot_index.value].squares[i].power = gameplayVariables.baseResearchSpeed + square.level * gameplayVariables.researchSpeedPerLevel;
                            break;
                        }
                    }
                }

                var routeListInd = routeListPool.GetIndices().Read(entity);
                var routes = routeListPool.GetComponents();
                var routeCount = routes.GetListLength(routeListInd);

                depotData[depot_index.value].routes = new RouteData[routeCount];

                for (int i = 0; i < routeCount; ++i)
                {
                    var route = routes.Read(routeListInd, i).entity;
                    var routeIndex = routePool.GetIndices().Read(route);
                    var routeComp = routePool.GetComponents().Read(routeIndex);
                    var blimpIndex = blimpPool.GetIndices();
                    var loaded = 0f;

                    // Only the route's loading blimp is counted, and only while it still has a
                    // blimp component; Entity.Null or a removed blimp shows 0 loaded.
                    if (blimpIndex.HasComponent(routeComp.loadingBlimp))
                    {
                        var loadedBlimpIndex = blimpIndex.Read(routeComp.loadingBlimp);
                        var loadedBlimp = blimpPool.GetComponents().Read(loadedBlimpIndex);
                        loaded = loadedBlimp.loadedDeliveries;
                    }

                    var blimpListInd = blimpListPool.GetIndices().Read(route);

                    // The route id is the entity ID that AddBlimp and RemoveBlimp turn back into
                    // an Entity.
                    depotData[depot_index.value].routes[i].id = (uint)routes.Read(routeListInd, i).entity.ID;
                    depotData[depot_index.value].routes[i].destinationId = (uint)depotPool.GetIndices().Read(routeComp.destination).value;
                    depotData[depot_index.value].routes[i].destinationName = string.Format("Depot #{0}", depotPool.GetIndices().Read(routeComp.destination).value);
                    depotData[depot_index.value].routes[i].currentlyLoaded = loaded;
                    // Capacity uses the player's level and the same formula DoUpdate uses to
                    // decide that a blimp is full.
                    depotData[depot_index.value].routes[i].maxCapacity = gameplayVariables.baseBlimpCapacity + playerCompany.blimpCapacityLevel * gameplayVariables.blimpCapacityPerLevel;
                    depotData[depot_index.value].routes[i].distance = routeComp.distance * 0.01f;
                    depotData[depot_index.value].routes[i].numBlimps = blimpListPool.GetComponents().GetListLength(blimpListInd);
                }
            }
        }

        /// <summary>
        /// Handles every queued entity whose deadline is before time, choosing the branch by the
        /// components the entity still has. A drone arrives at its road, hovers there for one
        /// second, delivers and turns for home, and is removed once it is back. An entity with no
        /// drone, blimp or blip component is popped and dropped.
        /// </summary>
        public void DoDroneUpdate(float time)
        {
            // The comparison is strict, so an entry due exactly at time waits for a later call.
            while (scheduleQueue.Length > 0 && scheduleQueue.TopPriority() < time)
            {
                var entity = scheduleQueue.Pop();

                if (dronePool.GetIndices().HasComponent(entity))
                {
                    var droneComponent_index = dronePool.GetIndices().Read(entity);
                    var path_index = pathPool.GetIndices().Read(entity);

                    var p_drones = dronePool.GetComponents();
                    var drone = p_drones.Read(droneComponent_index);

                    var p_paths = pathPool.GetComponents();
                    var path = pathPool.GetComponents().Read(path_index);

                    // Only the delivery branch below sets the destination to home, so this is a
                    // drone back at its depot. All of its components and the entity itself are
                    // removed.
                    if (drone.home == path.destination)
                    {
                        pathListPool.DestroyListComponent(entity);
                        dronePool.DestroyComponent(entity);
                        pathPool.DestroyComponent(entity);

                        if (meshPoolFaded.GetIndices().HasComponent(entity)) meshPoolFaded.DestroyComponent(entity);

                        if (meshPool.GetIndices().HasComponent(entity)) meshPool.DestroyComponent(entity);

                        positionPool.DestroyComponent(entity);
                        trajectoryPool.DestroyComponent(entity);

                        world.DestroyEntity(entity);
                    } else if (drone.landing == 0)
                    {
                        // First arrival at the road: the drone is marked as landing and pushed
                        // back one second later. Its trajectory starts and ends at the arrival
                        // point, with the end time one later, so it stays in place for that
                        // second.
                        drone.landing = 1;
                        p_drones.Write(droneComponent_index, drone);
                        ScheduleDroneUpdate(entity, time + 1);

                        var p_trajectories = trajectoryPool.GetComponents();
                        var trajectory_index = trajectoryPool.GetIndices().Read(entity);
                        var trajectory = p_trajectories.Read(trajectory_index);

                        trajectory.start = trajectory.end;
                        trajectory.end.w++;

                        p_trajectories.Write(trajectory_index, trajectory);
                    } else if (meshPool.GetIndices().HasComponent(entity))
                    {
                        // Second arrival, still carrying its delivery: pays the owner of the
                        // drone's home depot 1 money, points the path back home for the path
                        // system, swaps the drone to the faded mesh and spawns a blip at its
                        // position that expires 0.15 seconds later.
                        var home_index = depotPool.GetIndices().Read(drone.home);
                        var depotList = depotPool.GetComponents();
                        var depotOwner = depotList.Read(home_index).owner;
                        var p_company = companyPool.GetComponents();
                        var companyIndex = companyPool.GetIndices().Read(depotOwner);
                        var company = p_company.Read(companyIndex);

                        company.money += 1;
                        p_company.Write(companyIndex, company);

                        path.destination = drone.home;
                        p_paths.Write(path_index, path);

                        pathSystem.ScheduleComponent(entity, time);

                        meshPool.DestroyComponent(entity);
                        // Leaving meshPool is what stops a later pop of this drone from paying
                        // again.
                        meshPoolFaded.CreateComponent(new MeshRendererComponent(), entity);
                        var posIndex = positionPool.GetIndices().Read(entity);
                        var posComp = positionPool.GetComponents().Read(posIndex);

                        var newEntity = world.CreateEntity();
                        blipPool.CreateComponent(new MeshRendererComponent(), newEntity);
                        positionPool.CreateComponent(posComp, newEntity);

                        ScheduleDroneUpdate(newEntity, time + 0.15f);
                    } else
                    {
                        // A drone that has landed, no longer carries its delivery mesh and is not
                        // headed home is removed the same way as one back at its depot.
                        pathListPool.DestroyListComponent(entity);
                        dronePool.DestroyComponent(entity);
                        pathPool.DestroyComponent(entity);

                        if (meshPoolFaded.GetIndices().HasComponent(entity)) meshPoolFaded.DestroyComponent(entity);

                        if (meshPool.GetIndices().HasComponent(entity)) meshPool.DestroyComponent(entity);

                        positionPool.DestroyComponent(entity);
                        trajectoryPool.DestroyComponent(entity);

                        world.DestroyEntity(entity);
                    }
                } else if (blimpPool.GetIndices().HasComponent(entity))
                {
                    // For a blimp, outgoing > 0 at this point marks arrival at the destination,
                    // and outgoing 0 marks arrival back home.
                    var p_blimps = blimpPool.GetComponents();
                    var p_trajectories = trajectoryPool.GetComponents();
                    var p_routes = routePool.GetComponents();

                    var blimp_index = blimpPool.GetIndices().Read(entity);
                    var trajectory_index = trajectoryPool.GetIndices().Read(entity);
                    var blimp = p_blimps.Read(blimp_index);
                    var trajectory = p_trajectories.Read(trajectory_index);

                    var route_index = routePool.GetIndices().Read(blimp.route);
                    var route = routePool.GetComponents().Read(route_index);

                    if (blimp.outgoing > 0)
                    {
                        // The flight home reverses the leg: the old end (the destination) becomes
                        // the start and the old start position becomes the end, due distance /
                        // blimpSpeed from now. E.g. distance 600 at speed 20 lands 30 seconds
                        // later.
                        var tmp = trajectory.end;
                        trajectory.end = trajectory.start;
                        trajectory.end.w = time + route.distance / gameplayVariables.blimpSpeed;
                        trajectory.start = tmp;

                        var destIndex = depotPool.GetIndices().Read(route.destination);
                        var p_depots = depotPool.GetComponents();
                        var depot = p_depots.Read(destIndex);
                        // Unloading adds the cargo to the destination's stock, which is what lets
                        // a depot with no suppliers send out drones.
                        depot.availableDeliveries += blimp.loadedDeliveries;

                        p_depots.Write(destIndex, depot);

                        blimp.loadedDeliveries = 0;
                        blimp.outgoing = 0;

                        ScheduleDroneUpdate(entity, time + route.distance / gameplayVariables.blimpSpeed);
                    } else
                    {
                        // Back home, the blimp parks with an end time of float.MaxValue and is not
                        // rescheduled; it leaves again only when DoUpdate fills it. It takes over
                        // loading if the route has no loading blimp.
                        blimp.outgoing = 1;

                        trajectory.start = trajectory.end;
                        trajectory.end.w = float.MaxValue;
                        if (route.loadingBlimp == Entity.Null) route.loadingBlimp = entity;

                        p_routes.Write(route_index, route);
                    }

                    p_trajectories.Write(trajectory_index, trajectory);
                    p_blimps.Write(blimp_index, blimp);
                } else if (blipPool.GetIndices().HasComponent(entity))
                {
                    // Blip markers are removed once their 0.15-second deadline passes.
                    blipPool.DestroyComponent(entity);
                    positionPool.DestroyComponent(entity);
                    world.DestroyEntity(entity);
                }
            }
        }

        /// <summary>
        /// Advances every depot by the time since the previous call. For each depot, in order, it
        /// rebuilds rates from squares and routes, accumulates drone and blimp output, charges
        /// upkeep, loads blimps, spawns drones and adds research, then writes the company and depot
        /// back. The company is reread from the pool for each depot, so the results of several
        /// depots with one owner add up.
        /// </summary>
        public void DoUpdate(float currentTime)
        {
            var dt = currentTime - lastTime;
            lastTime = currentTime;

            var p_depots = depotPool.GetComponents();
            var p_company = companyPool.GetComponents();
            var p_positions = positionPool.GetComponents();
            var p_blimps = blimpPool.GetComponents();
            var p_routes = routePool.GetComponents();
            var p_blimpList = blimpListPool.GetComponents();
            var p_routeList = routeListPool.GetComponents();
            var p_squareList = squareListPool.GetComponents();

            var company_index = companyPool.GetIndices().Read(player);
            var positionIndex = positionPool.GetIndices();
            var blimpIndex = blimpPool.GetIndices();
            var blimpListIndex = blimpListPool.GetIndices();
            var routeListIndex = routeListPool.GetIndices();
            var squareListIndex = squareListPool.GetIndices();
            var routeComponentIndex = routePool.GetIndices();

            foreach (var depotComponent_index in depotPool)
            {
                var depotComponent = p_depots.Read(depotComponent_index);
                // Company data comes from the depot's owner and is written back to it at the end;
                // a depot nobody owns is computed with the player's levels.
                var company = p_company.Read(companyPool.GetIndices().HasComponent(depotComponent.owner) ? companyPool.GetIndices().Read(depotComponent.owner) : company_index);
                var entity = depotPool.GetEntities().Read(depotComponent_index);
                var positionComponent_index = positionIndex.Read(entity);
                var positionComponent = p_positions.Read(positionComponent_index);

                var routeElementList_index = routeListIndex.Read(entity);
                var squareElementList_index = squareListIndex.Read(entity);

                // Rates are rebuilt from scratch every tick, and upkeep starts at the flat depot
                // charge.
                depotComponent.generatedDps = 0;
                depotComponent.bps = 0;
                depotComponent.rps = 0;
                depotComponent.upkeep = gameplayVariables.depotUpkeep;

                // Upkeep for blimps
                for (int i = 0; i < p_routeList.GetListLength(routeElementList_index); ++i)
                {
                    var route = p_routeList.Read(routeElementList_index, i).entity;
                    var blimpList_index = blimpListIndex.Read(route);
                    // Each blimp on the depot's routes adds blimpUpkeep; e.g. two routes with 3
                    // and 1 blimps add 4 * blimpUpkeep.
                    depotComponent.upkeep += p_blimpList.GetListLength(blimpList_index) * gameplayVariables.blimpUpkeep;
                }

                // Production
                for (int i = 0; i < p_squareList.GetListLength(squareElementList_index); ++i)
                {
                    var square = p_squareList.Read(squareElementList_index, i);

                    switch (square.type)
                    {
                        case SquareType.Empty:
                        {
                            break;
                        }

                        case SquareType.Dps:
                        {
                            // A square at level L adds base + L * per-level output and costs its
                            // upkeep times (1 + L); e.g. a level-2 Dps square costs 3 * dpsUpkeep.
                            depotComponent.generatedDps += gameplayVariables.baseDPS + square.level * gameplayVariables.DPSPerLevel;
                            depotComponent.upkeep += gameplayVariables.dpsUpkeep * (1 + square.level);
                            break;
                        }

                        case SquareType.BlimpDps:
                        {
                            depotComponent.bps += gameplayVariables.baseBlimpDPS + square.level * gameplayVariables.BlimpDPSPerLevel;
                            depotComponent.upkeep += gameplayVariables.bpsUpkeep * (1 + square.level);
                            break;
                        }

                        case SquareType.Research:
                        {
                            depotComponent.rps += gameplayVariables.baseResearchSpeed + square.level * gameplayVariables.researchSpeedPerLevel;

                            // Research squares cost upkeep unless researching equals
                            // ushort.MaxValue.
                            if (company.researching < ushort.MaxValue)
                            {
                                depotComponent.upkeep += gameplayVariables.rpsUpkeep * (1 + square.level);
                            }

                            break;
                        }
                    }
                }

                // Blimp loading can never exceed the depot's total generated output.
                depotComponent.bps = math.min(depotComponent.bps, depotComponent.generatedDps);

                // Update demand numbers
                depotComponent.lotsinrange = (ushort)(depotComponent.lotsinbaserange * ((6.2831855f * (company.droneRangeLevel * gameplayVariables.droneRangePerLevel
                        + gameplayVariables.baseDroneRange) * (company.droneRangeLevel * gameplayVariables.droneRangePerLevel
                        + gameplayVariables.baseDroneRange)) / (6.2831855f * gameplayVariables.baseDroneRange * gameplayVariables.baseDroneRange)));

                // lotsinrange above scales lotsinbaserange by the drone range's area over the area
                // at base range; the same constant appears above and below and cancels, leaving
                // (range / base)^2. E.g. base 500 and range 750 give 2.25, so 40 lots become 90.
                // localDps is the output left after blimp loading, at least 0 and capped by
                // demand.
                depotComponent.localDps = math.min(math.max(depotComponent.generatedDps - depotComponent.bps, 0f), depotComponent.lotsinrange * gameplayVariables.demandPerLot);

                // Seconds between drone spawns at this rate, e.g. 0.25 at localDps 4. A new
                // drone's trajectory starts this far in the past.
                var dt_to_next_dps = 1f / depotComponent.localDps;

                // With suppliers, output is unlimited. Without them, spawns cannot exceed the
                // stock brought in by blimps (localDps 4, dt 0.5 and stock 1 add only 1), and an
                // empty stock shows localDps as 0.
                if (depotComponent.hasSuppliers > 0)
                {
                    depotComponent.droneSpawns += depotComponent.localDps * dt;
                } else
                {
                    depotComponent.droneSpawns += math.min(depotComponent.localDps * dt, depotComponent.availableDeliveries);

                    if (depotComponent.availableDeliveries <= 0)
                    {
                        depotComponent.localDps = 0;
                    }
                }

                var rps = depotComponent.rps * dt;
                // Upkeep is divided by factor^upkeepLevel; e.g. factor 2 at level 3 divides it by
                // 8. The stored upkeep is this reduced rate, which PopulateCompanyData sums.
                depotComponent.upkeep *= 1f / math.pow(gameplayVariables.upKeepLogarithmPerLevel, company.upkeepLevel);
                var upkeep_g = depotComponent.upkeep * dt;

                // For a depot with no owning company, this money change and the research below
                // land on a copy that is never written back.
                company.money -= upkeep_g;

                // Without routes, the BlimpDps output is not accumulated, although it has already
                // been taken out of localDps.
                if (p_routeList.GetListLength(routeElementList_index) > 0)
                {
                    depotComponent.blimpSpawns += depotComponent.bps * dt;

                    // Each whole unit of blimp output goes to the next route after loadingRoute
                    // that has a loading blimp, so routes are served in turn. E.g. with three
                    // routes and loadingRoute 0, a unit tries route 1, then 2, then 0.
                    while (depotComponent.blimpSpawns > 1)
                    {
                        // A route removed since the last load can leave loadingRoute past the end of
                        // the list.
                        if (depotComponent.loadingRoute >= p_routeList.GetListLength(routeElementList_index))
                            depotComponent.loadingRoute = 0;

                        // spawns records the count so that a full cycle which loads nothing can be
                        // detected below, which ends the while loop.
                        var startRoute = depotComponent.loadingRoute;
                        var spawns = depotComponent.blimpSpawns;

                        // Starts one past startRoute and stops once it reaches startRoute again,
                        // so each route is tried at most once per unit.
                        do
                        {
                            depotComponent.loadingRoute += 1;

                            if (depotComponent.loadingRoute >= p_routeList.GetListLength(routeElementList_index))
                                depotComponent.loadingRoute = 0;

                            var route = p_routeList.Read(routeElementList_index, depotComponent.loadingRoute).entity;
                            var route_index = routeComponentIndex.Read(route);
                            var routeComp = p_routes.Read(route_index);

                            if (routeComp.loadingBlimp != Entity.Null)
                            {
                                var blimp_index = blimpIndex.Read(routeComp.loadingBlimp);
                                var blimp = p_blimps.Read(blimp_index);

                                depotComponent.blimpSpawns -= 1;
                                blimp.loadedDeliveries += 1;

                                // A blimp is full at base + level * per-level capacity; e.g. base
                                // 10, 5 per level and level 2 make it full at 20.
                                if (blimp.loadedDeliveries >= company.blimpCapacityLevel * gameplayVariables.blimpCapacityPerLevel + gameplayVariables.baseBlimpCapacity)
                                {
                                    // The full blimp flies from home to the destination and is
                                    // queued for distance / blimpSpeed from now; DoDroneUpdate
                                    // handles its arrival.
                                    blimp.outgoing = 1;
                                    p_blimps.Write(blimp_index, blimp);
                                    var home = routeComp.home;

                                    var index = positionPool.GetIndices().Read(home);
                                    var index2 = positionPool.GetIndices().Read(routeComp.destination);
                                    var p0 = positionPool.GetComponents().Read(index);
                                    var p1 = positionPool.GetComponents().Read(index2);
                                    var trajectory = new TrajectoryComponent
                                    {
                                        start = new float4(p0.position.x, p0.position.y, p0.position.z, currentTime),
                                        end = new float4(p1.position.x, p1.position.y, p1.position.z, currentTime + routeComp.distance / gameplayVariables.blimpSpeed)
                                    };

                                    var trajectory_index = trajectoryPool.GetIndices().Read(routeComp.loadingBlimp);
                                    trajectoryPool.GetComponents().Write(trajectory_index, trajectory);

                                    ScheduleDroneUpdate(routeComp.loadingBlimp, trajectory.end.w);

                                    // Find a new blimp on this route with no deliveries loaded
                                    routeComp.loadingBlimp = Entity.Null;

                                    var blimpList_index = blimpListIndex.Read(route);

                                    // Only a parked blimp with nothing loaded qualifies, so the
                                    // blimp just sent is skipped. If none qualifies, the route
                                    // stays without a loading blimp until one arrives home in
                                    // DoDroneUpdate.
                                    for (int blim = 0; blim < p_blimpList.GetListLength(blimpList_index); ++blim)
                                    {
                                        var ent = p_blimpList.Read(blimpList_index, blim).entity;
                                        var candidate = p_blimps.Read(blimpIndex.Read(ent));

                                        if (candidate.outgoing > 0 && candidate.loadedDeliveries == 0)
                                        {
                                            routeComp.loadingBlimp = ent;
                                            break;
                                        }
                                    }

                                    // Save the route back to the array
                                    p_routes.Write(route_index, routeComp);
                                    // Each unit goes to exactly one route, so the search stops
                                    // after loading it.
                                    break;
                                } else
                                {
                                    p_blimps.Write(blimp_index, blimp);
                                    break;
                                }
                            }
                        } while (depotComponent.loadingRoute != startRoute);

                        // A full cycle that loaded nothing drops the remainder.
                        if (depotComponent.blimpSpawns == spawns)
                        {
                            depotComponent.blimpSpawns = 0;
                        }
                    }
                }

                // With no road node within drone range no drone can be sent, so the output is
                // dropped. Looked for only when a drone is due, not every tick.
                if (depotComponent.droneSpawns > 1)
                {
                    var roadInRange = false;
                    foreach (var nearRoad in roadPool.GetComponents())
                    {
                        // Only each road's nodeA is tested, the same node a spawned drone is sent
                        // to.
                        if (math.distance(positionComponent.position, p_positions.Read(positionIndex.Read(nearRoad.nodeA)).position) <= gameplayVariables.baseDroneRange + company.droneRangeLevel * gameplayVariables.droneRangePerLevel)
                        {
                            roadInRange = true;
                            break;
                        }
                    }

                    // An empty road pool also ends up here, so the random pick below never runs
                    // without a road.
                    if (!roadInRange) depotComponent.droneSpawns = 0;
                }

                // One drone is spawned per whole unit of droneSpawns, and without suppliers each
                // drone also uses one unit of stock.
                while (depotComponent.droneSpawns > 1 && (depotComponent.availableDeliveries >= 1 || depotComponent.hasSuppliers > 0))
                {
                    depotComponent.droneSpawns -= 1;

                    if (depotComponent.hasSuppliers == 0)
                        depotComponent.availableDeliveries -= 1;

                    var newDrone = world.CreateEntity();
                    Entity road;
                    float dist;

                    // Picks random roads until one lies within drone range; one does, as checked
                    // above.
                    do
                    {
                        var roadIndex = new ComponentIndex<RoadComponent>(random.NextInt(roadPool.GetComponents().Length));
                        road = roadPool.GetComponents().Read(roadIndex).nodeA;
                        dist = math.distance(positionComponent.position, p_positions.Read(positionIndex.Read(road)).position);
                    } while (dist > (gameplayVariables.baseDroneRange + company.droneRangeLevel * gameplayVariables.droneRangePerLevel));

                    var droneComp = new DroneComponent
                    {
                        home = entity
                    };

                    // The trajectory stays at the depot, starting one spawn interval ago and
                    // ending now.
                    var trajectory = new TrajectoryComponent
                    {
                        start = new float4(positionComponent.position, currentTime - dt_to_next_dps),
                        end = new float4(positionComponent.position, currentTime)
                    };

                    var position = new PositionComponent { };

                    var meshRenderer = new MeshRendererComponent { };

                    trajectoryPool.CreateComponent(trajectory, newDrone);
                    positionPool.CreateComponent(position, newDrone);
                    meshPool.CreateComponent(meshRenderer, newDrone);
                    dronePool.CreateComponent(droneComp, newDrone);

                    // The path lists the depot entity as its first node and heads for the chosen
                    // road node, limited to the company's drone range; the path system takes the
                    // drone over from currentTime.
                    var path = new PathComponent
                    {
                        step = 0,
                        destination = road,
                        range = gameplayVariables.baseDroneRange + company.droneRangeLevel * gameplayVariables.droneRangePerLevel
                    };
                    var pathList_index = pathListPool.CreateListComponent(newDrone, 0);
                    var pathList = pathListPool.GetComponents();
                    pathList.Append(pathList_index, new PathNodeElement { node = entity });
                    pathPool.CreateComponent(path, newDrone);

                    pathSystem.ScheduleComponent(newDrone, currentTime);
                }

                // Research goes to the field the owner chose, and each depot adds its own rps *
                // dt. A field levels up once progress passes base * exponent^level, and the goal
                // is subtracted so the overflow carries on, at most one level per depot per tick.
                // E.g. goal 800, progress 790 plus 30 gives a level up with 20 left.
                switch (company.researching)
                {
                    case (0):
                    {
                        company.droneRangeResearch += rps;

                        if (company.droneRangeResearch > gameplayVariables.baseRangeResearchTime * math.pow(gameplayVariables.rangeResearchExponent, company.droneRangeLevel))
                        {
                            company.droneRangeResearch -= gameplayVariables.baseRangeResearchTime * math.pow(gameplayVariables.rangeResearchExponent, company.droneRangeLevel);
                            company.droneRangeLevel++;
                        }
                        break;
                    }

                    case (1):
                    {
                        company.dpsResearch += rps;

                        if (company.dpsResearch > gameplayVariables.baseDPSResearchTime * math.pow(gameplayVariables.dpsResearchExponent, company.dpsLevel))
                        {
                            company.dpsResearch -= gameplayVariables.baseDPSResearchTime * math.pow(gameplayVariables.dpsResearchExponent, company.dpsLevel);
                            company.dpsLevel++;
                        }
                        break;
                    }

                    case (2):
                    {
                        company.bpsResearch += rps;

                        if (company.bpsResearch > gameplayVariables.baseBpsResearchTime * math.pow(gameplayVariables.bpsResearchExponent, company.bpsLevel))
                        {
                            company.bpsResearch -= gameplayVariables.baseBpsResearchTime * math.pow(gameplayVariables.bpsResearchExponent, company.bpsLevel);
                            company.bpsLevel++;
                        }
                        break;
                    }

                    case (3):
                    {
                        company.researchResearch += rps;

                        if (company.researchResearch > gameplayVariables.baseRpsResearchTime * math.pow(gameplayVariables.rpsResearchExponent, company.researchLevel))
                        {
                            company.researchResearch -= gameplayVariables.baseRpsResearchTime * math.pow(gameplayVariables.rpsResearchExponent, company.researchLevel);
                            company.researchLevel++;
                        }
                        break;
                    }

                    case (4):
                    {
                        company.upkeepResearch += rps;

                        if (company.upkeepResearch > gameplayVariables.baseUpkeepResearchTime * math.pow(gameplayVariables.upkeepResearchExponent, company.upkeepLevel))
                        {
                            company.upkeepResearch -= gameplayVariables.baseUpkeepResearchTime * math.pow(gameplayVariables.upkeepResearchExponent, company.upkeepLevel);
                            company.upkeepLevel++;
                        }
                        break;
                    }

                    case (5):
                    {
                        company.blimpCapacityResearch += rps;

                        if (company.blimpCapacityResearch > gameplayVariables.baseCapacityResearchTime * math.pow(gameplayVariables.capacityResearchExponent, company.blimpCapacityLevel))
                        {
                            company.blimpCapacityResearch -= gameplayVariables.baseCapacityResearchTime * math.pow(gameplayVariables.capacityResearchExponent, company.blimpCapacityLevel);
                            company.blimpCapacityLevel++;
                        }
                        break;
                    }
                }

                // Only a depot whose owner has a company component writes the company back.
                if (companyPool.GetIndices().HasComponent(depotComponent.owner))
                {
                    var companyComponent_index = companyPool.GetIndices().Read(depotComponent.owner);
                    p_company.Write(companyComponent_index, company);
                }

                // The depot is written last so that its rates and spawn counters carry over to the
                // next tick and to PopulateData.
                depotPool.GetComponents().Write(depotComponent_index, depotComponent);
            }
        }

        /// <summary>
        /// Creates a blimp parked at the route's home, with trajectory start and end both at home
        /// and an end time of float.MaxValue, outgoing 1 and nothing loaded, which is the state
        /// DoUpdate looks for when it picks a loading blimp. It is not queued and leaves only when
        /// DoUpdate fills it. The route needs a blimp list, which AddRoute creates.
        /// </summary>
        void CreateBlimp(Entity route, float time)
        {
            var p_routes = routePool.GetComponents();
            var routeIndex = routePool.GetIndices().Read(route);
            var routeComponent = p_routes.Read(routeIndex);

            var positionComponent = positionPool.GetComponents().Read(positionPool.GetIndices().Read(routeComponent.home));

            var trajectoryComponent = new TrajectoryComponent
            {
                start = new float4(positionComponent.position.x, positionComponent.position.y, positionComponent.position.z, time),
                end = new float4(positionComponent.position.x, positionComponent.position.y, positionComponent.position.z, float.MaxValue)
            };
            var meshRendererComponent = new MeshRendererComponent { };
            var blimpComponent = new BlimpComponent{loadedDeliveries = 0, route = route, outgoing = 1 };

            var blimpEntity = world.CreateEntity();

            positionPool.CreateComponent(positionComponent, blimpEntity);
            trajectoryPool.CreateComponent(trajectoryComponent, blimpEntity);
            meshPoolBlimps.CreateComponent(meshRendererComponent, blimpEntity);
            blimpPool.CreateComponent(blimpComponent, blimpEntity);

            var blimpElementIndex = blimpListPool.GetIndices().Read(route);
            var p_blimpList = blimpListPool.GetComponents();
            p_blimpList.Append(blimpElementIndex, new BlimpElement { entity = blimpEntity });

            // The first blimp added to a route with no loading blimp starts loading at once.
            if (routeComponent.loadingBlimp == Entity.Null)
                routeComponent.loadingBlimp = blimpEntity;

            p_routes.Write(routeIndex, routeComponent);
        }
    }
}
