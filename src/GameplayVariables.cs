/*
 * Plain public fields with defaults, marked Serializable, that GameManager shares with both
 * systems. Each of the six research fields has a per-level value, a base research time and an
 * exponent.
 */
using System;

namespace DroneDepot
{
    /// <summary>
    /// Tuning values, as the inspector would hold them. Rates are per second, distances in world
    /// units, research times in research points.
    /// </summary>
    [Serializable]
    public class GameplayVariables
    {
        /// <summary>
        /// GameManager counts a depot's starting lots within this distance; with crossings 100
        /// apart, it reaches five crossings along a straight road.
        /// </summary>
        public float baseDroneRange = 500;
        public float droneRangePerLevel = 100;
        public float baseRangeResearchTime = 60;
        public float rangeResearchExponent = 2;

        public float baseDPS = 1;
        public float DPSPerLevel = 1;
        public float baseDPSResearchTime = 60;
        public float dpsResearchExponent = 2;

        public float baseBlimpDPS = 1;
        public float BlimpDPSPerLevel = 1;
        public float baseBpsResearchTime = 60;
        public float bpsResearchExponent = 2;

        public float baseResearchSpeed = 1;
        public float researchSpeedPerLevel = 1;
        public float baseRpsResearchTime = 60;
        public float rpsResearchExponent = 2;

        public float upKeepLogarithmPerLevel = 1.25f;
        public float baseUpkeepResearchTime = 60;
        public float upkeepResearchExponent = 2;

        public float baseBlimpCapacity = 10;
        public float blimpCapacityPerLevel = 5;
        public float baseCapacityResearchTime = 60;
        public float capacityResearchExponent = 2;

        public float dpsGeneratorPrice = 100;
        public float blimpBpsGeneratorPrice = 150;
        public float researchGeneratorPrice = 150;
        public float blimpPrice = 200;

        public float demandPerLot = 0.1f;
        public float blimpSpeed = 50;
        /// <summary>
        /// PathFindingSystem divides a hop's length by this, so a 100-unit road takes 2 s.
        /// </summary>
        public float droneSpeed = 50;

        public float depotUpkeep = 0.05f;
        public float blimpUpkeep = 0.05f;
        public float dpsUpkeep = 0.1f;
        public float bpsUpkeep = 0.1f;
        public float rpsUpkeep = 0.1f;
    }
}
