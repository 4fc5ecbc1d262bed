/*
 * Value structs that carry what the interface shows: company totals for the header, research
 * fields, and per-depot figures with the depot's squares and routes as nested arrays. Program gets
 * them through DepotSystem's PopulateCompanyData and PopulateData and prints them.
 */
using UnityEngine;

namespace DroneDepot.CityProto
{
    /// <summary>
    /// Totals in the interface's header.
    /// </summary>
    public struct CityHeaderData
    {
        public int money;
        public bool isResearching;
        public float profitPerSec;
        public float dronesPerSec;
        public float researchPerSec;
        /// <summary>
        /// Program formats this with P0, so 0.5 prints as 50%.
        /// </summary>
        public float researchProgress;
    }

    public struct ResearchData
    {
        public ResearchFieldData[] fields;
    }

    public struct ResearchFieldData
    {
        public int id;
        public string name;
        /// <summary>
        /// Held as text; Program prints the pair as curValue -&gt; nextValue.
        /// </summary>
        public string curValue;
        public string nextValue;
        public float curResearch;
        public float goalResearch;
        /// <summary>
        /// Program prints only the fields where this is set.
        /// </summary>
        public bool isActive;
    }

    public struct DepotData
    {
        public uint id;
        public string name;
        public bool isOwned;
        public bool hasSuppliers;
        public int lotsInRange;
        public float price;
        public Vector2 position;
        public float availableDps;
        public float generatedDps;
        public float demandDps;
        public float localDps;
        public float blimpDps;
        public float rps;
        public float upkeep;
        public SquareData[] squares;
        public RouteData[] routes;
    }

    public struct SquareData
    {
        public uint id;
        public SquareType type;
        public float power;
    }

    public struct RouteData
    {
        public uint id;
        public uint destinationId;
        public string destinationName;
        public float currentlyLoaded;
        public float maxCapacity;
        public float distance;
        public int numBlimps;
    }
}
