/*
 * Drives a GameManager through whole frames for tests. The constructor resets the clock and lets
 * the caller change gameplay variables before Start, and Run then calls Update once for every
 * tenth of a second. The depot system's private pools are read by reflection on their field names,
 * so the helpers can read and write the player's company and entity positions where the game's own
 * systems keep them.
 */
using System;
using System.Reflection;
using DroneDepot.CityProto;
using DroneDepot.ECS;
using UnityEngine;

namespace DroneDepot.Tests
{
    /// <summary>
    /// Starts the game through GameManager and plays the engine's part, as the example does.
    /// </summary>
    class Game
    {
        public readonly GameManager manager = new GameManager();
        int frame;

        public Game(Action<GameplayVariables> tune = null)
        {
            Time.time = 0;
            // Runs before Start so the changed variables are already in place while the game sets
            // up.
            tune?.Invoke(manager.gameplayVariables);
            manager.Start();
        }

        public DepotSystem Depots => manager.depotSystem;

        public void Run(float seconds)
        {
            // Seconds become whole frames of 0.1: Run(1.5f) gives 15 frames, and Run(0.04f) rounds
            // to none.
            for (int frames = (int)MathF.Round(seconds * 10); frames > 0; --frames)
            {
                // frame is kept across calls, so the clock keeps rising from one Run to the next.
                Time.time = ++frame * 0.1f;
                manager.Update();
            }
        }

        /// <summary>
        /// A pool DepotSystem was handed, read as a renderer would.
        /// </summary>
        public T Pool<T>(string name) => (T)typeof(DepotSystem).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Depots);

        public Unity.Mathematics.float3 Position(Entity entity)
        {
            var pool = Pool<ComponentPool<PositionComponent>>("positionPool");
            return pool.GetComponents().Read(pool.GetIndices().Read(entity)).position;
        }

        public CompanyComponent Company
        {
            get
            {
                var pool = Pool<ComponentPool<CompanyComponent>>("companyPool");
                return pool.GetComponents().Read(pool.GetIndices().Read(manager.player));
            }
            set
            {
                var pool = Pool<ComponentPool<CompanyComponent>>("companyPool");
                pool.GetComponents().Write(pool.GetIndices().Read(manager.player), value);
            }
        }

        public float Money
        {
            get => Company.money;
            // The company is read, copied with the new money and written back through the setter.
            set => Company = Company with { money = value };
        }

        public DepotData[] Data()
        {
            Depots.PopulateData(out var data, manager.player);
            return data;
        }
    }
}
