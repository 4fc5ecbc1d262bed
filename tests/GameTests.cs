/*
 * Plays whole games through Game and checks what the depot system does over simulated seconds. The
 * tests cover money charged for buying, building, blimps and upkeep, squares filled and upgraded,
 * routes, research progress, the data handed to the interface, and drone paths on the road grid.
 * Each test starts its own game, sometimes with gameplay variables changed, and reaches the
 * system's private pools to count or inspect entities. Money is checked as sums from the starting
 * 2000: a depot's upkeep is 0.05 a second, a DPS square or active research adds 0.1, and each
 * delivery pays one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DroneDepot.ECS;
using Xunit;

namespace DroneDepot.Tests
{
    public class GameTests
    {
        /// <summary>
        /// Depot numbers as these tests use them: Player is the depot the player starts with,
        /// ForSale is one the player can buy for 500, and Other is left unowned.
        /// </summary>
        const int Player = 0, ForSale = 1, Other = 2;

        [Fact]
        public void DronesDeliverPayOneEachComeBackAndAreRemovedWhileUpkeepIsCharged()
        {
            // A high drone speed keeps trips short, so deliveries made within 40 seconds fall in
            // the range checked below.
            var game = new Game(v => v.droneSpeed = 1000);
            game.Run(10);
            // Ten seconds of the depot's 0.05 upkeep: 2000 - 0.5 = 1999.5.
            Assert.Equal(2000 - 10 * 0.05f, game.Money, 0.01f);

            game.Depots.BuildDPS(Player);
            game.Run(40);

            // The start money less 100 for the DPS square and 40 seconds of 0.15 upkeep (6) is
            // subtracted, so what is left over is what deliveries paid.
            var deliveries = game.Money - (2000 - 10 * 0.05f - 100 - 40 * (0.05f + 0.1f));
            Assert.InRange(deliveries, 30, 40);
            // Each delivery pays exactly one, so the total must come out as a whole number.
            Assert.Equal(MathF.Round(deliveries), deliveries, 0.1f);
            // Drones that come back are removed, so the pool ends with a few drones rather than
            // one per delivery.
            Assert.InRange(game.Pool<ComponentPool<DroneComponent>>("dronePool").Length, 1, 5);
        }

        [Fact]
        public void BuyDepotNeedsItsPrice()
        {
            var game = new Game();

            // Buying ForSale costs 500, so 2000 becomes 1500.
            game.Depots.BuyDepot(ForSale, game.manager.player);
            Assert.True(game.Data()[ForSale].isOwned);
            Assert.Equal(1500, game.Money);

            // One below the price: the purchase of Other is refused and nothing is charged.
            game.Money = 499;
            game.Depots.BuyDepot(Other, game.manager.player);
            Assert.False(game.Data()[Other].isOwned);
            Assert.Equal(499, game.Money);

            // Another company's depot is run on that company's own money and levels.
            var rival = game.Pool<World>("world").CreateEntity();
            var companies = game.Pool<ComponentPool<CompanyComponent>>("companyPool");
            companies.CreateComponent(new CompanyComponent { money = 1000 }, rival);
            game.Depots.BuyDepot(Other, rival);
            game.Run(1);
            // The rival paid 500 for Other and then one second of that depot's 0.05 upkeep: 1000 -
            // 500 - 0.05 = 499.95.
            Assert.Equal(500 - 0.05f, companies.GetComponents().Read(companies.GetIndices().Read(rival)).money, 0.01f);
        }

        [Fact]
        public void BuildingFillsTheFirstEmptySquareWhenThereIsMoney()
        {
            var game = new Game();

            // Each build takes the first empty square in call order, at 100 for DPS and 150 each
            // for BPS and Research.
            game.Depots.BuildDPS(Player);
            game.Depots.BuildBPS(Player);
            game.Depots.BuildResearch(Player);
            Assert.Equal(new[] { SquareType.Dps, SquareType.BlimpDps, SquareType.Research, SquareType.Empty },
                game.Data()[Player].squares.Take(4).Select(s => s.type));
            Assert.Equal(2000 - 100 - 150 - 150, game.Money);

            // 99 is below every price, so none of the three builds goes through.
            game.Money = 99;
            game.Depots.BuildDPS(Player);
            game.Depots.BuildBPS(Player);
            game.Depots.BuildResearch(Player);
            Assert.Equal(SquareType.Empty, game.Data()[Player].squares[3].type);
            Assert.Equal(99, game.Money);

            // From 1000, squares 3 to 7 take five DPS at 100 each, which leaves 500. The test then
            // expects the depot to be full, so the next builds are refused although money remains.
            game.Money = 1000;
            for (int i = 3; i < 8; ++i)
                game.Depots.BuildDPS(Player);
            Assert.Equal(500, game.Money);
            game.Depots.BuildDPS(Player);
            game.Depots.BuildResearch(Player);
            Assert.Equal(500, game.Money);
        }

        [Fact]
        public void UpgradeSquareIsCappedByTheResearchedLevel()
        {
            // A short DPS research time lets level 1 be reached within the six seconds run below.
            var game = new Game(v => v.baseDPSResearchTime = 5);
            game.Depots.BuyDepot(ForSale, game.manager.player);
            game.Depots.BuildDPS(ForSale);
            game.Depots.BuildResearch(Player);
            var money = game.Money;

            // A square id is the depot number times 128 plus the slot, so 128 is slot 0 of
            // ForSale. At DPS level 0 the upgrade is refused and power stays 1.
            game.Depots.UpgradeSquare(ForSale * 128);
            Assert.Equal(1, game.Data()[ForSale].squares[0].power);
            Assert.Equal(money, game.Money);

            // Field 1 is DPS research, carried out by the research square built on the player's
            // depot.
            game.Depots.ChooseResearch(1, game.manager.player);
            game.Run(6);
            Assert.Equal(1, game.Company.dpsLevel);
            money = game.Money;

            // Two upgrades on slot 0 raise its power only to 2, the cap for level 1. Slot 1 is
            // empty, so its upgrade does nothing, and only one upgrade of 100 is charged.
            game.Depots.UpgradeSquare(ForSale * 128);
            game.Depots.UpgradeSquare(ForSale * 128);
            game.Depots.UpgradeSquare(ForSale * 128 + 1);
            Assert.Equal(new float[] { 2, 0 }, game.Data()[ForSale].squares.Take(2).Select(s => s.power));
            Assert.Equal(money - 100, game.Money);
        }

        [Fact]
        public void RoutesGainAndLoseBlimpsAndGoWithTheLast()
        {
            var game = new Game();
            game.Depots.BuyDepot(ForSale, game.manager.player);

            // Other is not owned, so no route is made and nothing is charged.
            game.Depots.AddRoute(Player, Other);
            Assert.Empty(game.Data()[Player].routes);
            Assert.Equal(1500, game.Money);

            // A second AddRoute to the same destination adds a blimp to the existing route instead
            // of making another route.
            game.Depots.AddRoute(Player, ForSale);
            game.Depots.AddRoute(Player, ForSale);
            var route = Assert.Single(game.Data()[Player].routes);
            Assert.Equal(2, route.numBlimps);
            game.Depots.AddBlimp((int)route.id);
            Assert.Equal(3, game.Data()[Player].routes[0].numBlimps);
            // Three blimps at 200 each: 1500 - 600 = 900.
            Assert.Equal(1500 - 3 * 200, game.Money);

            // Built before the removals so the remaining blimp has something to load in the run
            // below.
            game.Depots.BuildDPS(Player);
            game.Depots.BuildBPS(Player);
            game.Depots.RemoveBlimp((int)route.id);
            game.Depots.RemoveBlimp((int)route.id);
            Assert.Equal(1, game.Data()[Player].routes[0].numBlimps);
            // The blimp left is the one that loads.
            game.Run(3);
            Assert.True(game.Data()[Player].routes[0].currentlyLoaded > 0);
            game.Depots.RemoveBlimp((int)route.id);
            // Removing the last blimp also removes its route, leaving both the blimp pool and the
            // route pool empty.
            Assert.Empty(game.Data()[Player].routes);
            Assert.Equal(0, game.Pool<ComponentPool<BlimpComponent>>("blimpPool").Length);
            Assert.Equal(0, game.Pool<ComponentPool<RouteComponent>>("routePool").Length);

            // A route goes while the other one's blimp is away: the loading round finds nothing to load
            // and the game goes on.
            var second = new Game(v => v.baseBlimpCapacity = 1);
            second.Depots.BuyDepot(ForSale, second.manager.player);
            second.Depots.BuyDepot(Other, second.manager.player);
            second.Depots.BuildDPS(Player);
            second.Depots.BuildBPS(Player);
            second.Depots.AddRoute(Player, ForSale);
            second.Run(2);
            second.Depots.AddRoute(Player, Other);
            second.Run(1.5f);
            second.Depots.RemoveBlimp((int)second.Data()[Player].routes[0].id);
            // Run is done on a task, so a loop that never ends fails the test after five seconds
            // instead of hanging it.
            Assert.True(Task.Run(() => second.Run(2)).Wait(5000));
        }

        [Fact]
        public void BlimpsCarryDeliveriesThatTheDestinationsDronesFly()
        {
            // Capacity 3 and a fast blimp let several round trips happen within the 30 seconds
            // below.
            var game = new Game(v => { v.baseBlimpCapacity = 3; v.blimpSpeed = 100; });
            var depots = game.Depots;
            depots.BuyDepot(ForSale, game.manager.player);
            depots.BuildDPS(Player);
            depots.BuildDPS(Player);
            depots.BuildBPS(Player);
            depots.BuildDPS(ForSale);
            depots.AddRoute(Player, ForSale);
            // The ForSale depot's entity, read by using its depot number as the pool index; a
            // drone whose home is this entity flies from the destination.
            var destination = game.Pool<ComponentPool<DepotComponent>>("depotPool").GetEntities().Read(new ComponentIndex<DepotComponent>(ForSale));
            var drones = game.Pool<ComponentPool<DroneComponent>>("dronePool").GetComponents();

            float loaded = 0, landed = 0;
            bool flown = false;
            for (int second = 0; second < 30; ++second)
            {
                game.Run(1);
                var data = game.Data();
                // Only the highest values are kept over the 30 one-second steps, because loads and
                // landings come and go.
                loaded = Math.Max(loaded, data[Player].routes[0].currentlyLoaded);
                landed = Math.Max(landed, data[ForSale].availableDps);
                foreach (var drone in drones)
                    flown |= drone.home == destination;
            }

            // The test expects at most two carried at once even though the blimp holds three, and
            // one to three deliveries landed at the destination.
            Assert.Equal(2, loaded);
            Assert.InRange(landed, 1, 3);
            Assert.True(flown);
        }

        [Fact]
        public void ResearchRaisesTheChosenFieldAndCarriesTheExcessOver()
        {
            // With a research time of 5, seven seconds at one point a second finish the first
            // range level with 2 points left over.
            var game = new Game(v => v.baseRangeResearchTime = 5);
            game.Depots.BuildResearch(Player);
            game.Depots.ChooseResearch(0, game.manager.player);
            game.Run(7);

            game.Depots.PopulateCompanyData(out _, out var research, game.manager.player);
            var range = research.fields[0];
            Assert.True(range.isActive);
            // The level reached shows as 6km, and the 2 points beyond the goal of 5 are kept
            // toward the next goal of 10.
            Assert.Equal("6km", range.curValue);
            Assert.Equal(2, range.curResearch, 0.01f);
            Assert.Equal(10, range.goalResearch);
            // Active research adds 0.1 to the depot's 0.05 upkeep.
            Assert.Equal(0.05f + 0.1f, game.Data()[Player].upkeep, 0.001f);

            // ushort.MaxValue chooses no field and stops research: upkeep falls back to 0.05, and
            // the 2 carried points stop growing.
            game.Depots.ChooseResearch(ushort.MaxValue, game.manager.player);
            game.Run(1);
            Assert.Equal(0.05f, game.Data()[Player].upkeep, 0.001f);
            Assert.Equal(2, game.Company.droneRangeResearch, 0.01f);
        }

        [Fact]
        public void InterfaceDataShowsHeaderResearchDepotsSquaresAndRoutes()
        {
            var game = new Game();
            var depots = game.Depots;
            depots.BuyDepot(ForSale, game.manager.player);
            depots.BuildDPS(Player);
            depots.BuildDPS(ForSale);
            depots.BuildResearch(ForSale);
            depots.ChooseResearch(3, game.manager.player);
            depots.AddRoute(Player, ForSale);
            game.Run(1);

            depots.PopulateCompanyData(out var header, out var research, game.manager.player);
            // The header shows the company's money cut to an int.
            Assert.Equal((int)game.Money, header.money);
            Assert.Equal(1, header.dronesPerSec);
            // One delivery a second, less the upkeep of both owned depots, each counted with its
            // own squares and the route.
            Assert.Equal(1 - (0.05f + 0.1f + 0.05f) - (0.05f + 0.1f + 0.1f), header.profitPerSec, 0.001f);
            Assert.Equal(1, header.researchPerSec);
            // One second at one research point a second toward field 3's goal shows as 1/60.
            Assert.Equal(1 / 60f, header.researchProgress, 0.001f);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, research.fields.Select(f => f.id));
            Assert.Equal(3, research.fields.Single(f => f.isActive).id);

            var data = game.Data();
            // Depots are named by their number and listed in number order, owned or not.
            Assert.Equal(new[] { "Depot #0", "Depot #1", "Depot #2" }, data.Select(d => d.name));
            Assert.Equal(new[] { true, true, false }, data.Select(d => d.isOwned));
            Assert.Equal(new[] { true, false, false }, data.Select(d => d.hasSuppliers));
            Assert.Equal((100f, 100f), (data[Player].position.x, data[Player].position.y));
            // Demand is 0.1 for each lot in range.
            Assert.Equal(data[Player].lotsInRange * 0.1f, data[Player].demandDps, 0.001f);
            Assert.Equal(new uint[] { 128, 129, 130 }, data[ForSale].squares.Take(3).Select(s => s.id));
            Assert.Equal(new[] { SquareType.Dps, SquareType.Research }, data[ForSale].squares.Take(2).Select(s => s.type));

            var route = Assert.Single(data[Player].routes);
            // The destination id is the depot number 1, and the route has the single blimp that
            // AddRoute gives it.
            Assert.Equal((1u, "Depot #1", 1), (route.destinationId, route.destinationName, route.numBlimps));
            Assert.Equal(10, route.maxCapacity);
            // The expected distance between Player and ForSale is sqrt(2) * 5, about 7.07.
            Assert.Equal(MathF.Sqrt(2) * 5, route.distance, 0.01f);
        }

        [Fact]
        public void DronesTakeTheShortestWayRoundCorners()
        {
            var game = new Game();
            game.Depots.BuildDPS(Player);
            var drones = game.Pool<ComponentPool<DroneComponent>>("dronePool");
            var pathLists = game.Pool<ListComponentPool<PathNodeElement>>("pathListPool");

            int corners = 0;
            for (int frame = 0; frame < 300; ++frame)
            {
                game.Run(0.1f);
                foreach (var index in drones)
                {
                    var drone = drones.GetEntities().Read(index);
                    // A drone's path is a list of road nodes in the list pool, looked up by the
                    // drone's entity.
                    var list = pathLists.GetIndices().Read(drone);
                    var count = pathLists.GetComponents().GetListLength(list);
                    if (count < 2)
                        continue;

                    var first = game.Position(pathLists.GetComponents().Read(list, 0).node);
                    var last = game.Position(pathLists.GetComponents().Read(list, count - 1).node);
                    float dx = MathF.Abs(first.x - last.x), dz = MathF.Abs(first.z - last.z);
                    // Crossings are 100 apart, so a path of count nodes takes count - 1 steps.
                    // Matching the x-plus-z distance over 100 means no step goes out of the way:
                    // from (100, 100) to (300, 200) is 3 steps over 4 nodes.
                    Assert.Equal((dx + dz) / 100, count - 1, 0.01f);
                    // A path that changes both x and z must turn at least once, so it counts as a
                    // corner, and the test needs at least one such path in 30 seconds.
                    if (dx > 0 && dz > 0)
                        corners++;
                }
            }
            Assert.True(corners > 0);
        }

        [Fact]
        public void DronesWithNoWayInRangeAreRemovedAtHomeUnpaid()
        {
            // Range 100 reaches the four crossings beside the player's depot at (100, 100); with
            // its roads east and north cut, the only ways there run out of range.
            var game = new Game(v => v.baseDroneRange = 100);
            var home = game.Pool<ComponentPool<DepotComponent>>("depotPool").GetEntities().Read(new ComponentIndex<DepotComponent>(Player));
            var roads = game.Pool<ComponentPool<RoadComponent>>("roadPool");
            var cut = new List<Entity>();
            foreach (var index in roads)
            {
                var road = roads.GetComponents().Read(index);
                // Roads into home whose far end has x + z > 200 are the east road from (200, 100)
                // and the north road from (100, 200); the west and south ends each sum to 100.
                if (road.nodeB == home && game.Position(road.nodeA).x + game.Position(road.nodeA).z > 200)
                    cut.Add(roads.GetEntities().Read(index));
            }
            // Roads are destroyed after the loop rather than inside it, so the pool is not changed
            // while it is being enumerated.
            cut.ForEach(roads.DestroyComponent);

            game.Depots.BuildDPS(Player);
            // Each delivery shows as a blip entity, and the first time a blip is seen its position
            // is recorded.
            var blips = game.Pool<ComponentPool<MeshRendererComponent>>("blipPool");
            var deliveries = new HashSet<Entity>();
            var places = new HashSet<(float, float)>();
            for (int frame = 0; frame < 600; ++frame)
            {
                game.Run(0.1f);
                foreach (var index in blips)
                {
                    var blip = blips.GetEntities().Read(index);
                    if (deliveries.Add(blip))
                        places.Add((game.Position(blip).x, game.Position(blip).z));
                }
            }

            // Deliveries land only at the two crossings still reachable, the west one and the
            // south one.
            Assert.Equal(new[] { (0f, 100f), (100f, 0f) }, places.OrderBy(p => p));
            // Sixty seconds of 0.15 upkeep after the 100 DPS square, plus one for each blip
            // delivered; drones with no way in range pay nothing.
            Assert.Equal(2000 - 100 - 60 * (0.05f + 0.1f) + deliveries.Count, game.Money, 0.01f);

            // With no road node left in range, no drone is sent and the game goes on.
            cut.Clear();
            // Every road whose nodeA lies within 100 of home is cut.
            foreach (var index in roads)
                if (Unity.Mathematics.math.distance(game.Position(roads.GetComponents().Read(index).nodeA), game.Position(home)) <= 100)
                    cut.Add(roads.GetEntities().Read(index));
            cut.ForEach(roads.DestroyComponent);
            Assert.True(Task.Run(() => game.Run(2)).Wait(5000));
        }
    }
}
