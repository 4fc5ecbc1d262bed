/*
 * Drives a GameManager through 3000 frames of 0.1 s each, which is 300 simulated seconds. At two
 * fixed frames it calls DepotSystem actions for the player. Every 300 frames it prints the header,
 * the active research and every depot, all read back through DepotSystem. Time.time is the clock
 * that both sides read.
 */
using System;
using DroneDepot;
using DroneDepot.CityProto;
using UnityEngine;

// Plays the engine's part: Start, then Update frame by frame with Time.time advancing. Between
// frames it does what a player does through the interface, and now and then prints what it shows.
var game = new GameManager();
game.Start();

var depots = game.depotSystem;
const float frame = 0.1f;

for (int i = 1; i <= 3000; ++i)
{
    // Set before Update because GameManager.Update reads Time.time; frame i runs at i * 0.1 s, so
    // frame 10 is at 1 s.
    Time.time = i * frame;
    game.Update();

    switch (i)
    {
        case 10:
            depots.BuildDPS(0);
            depots.BuildDPS(0);
            depots.BuildResearch(0);
            depots.ChooseResearch(1, game.player);
            break;
        // Frame 300, at 30 s: these calls come before the Print of the same frame, so the first
        // printout already includes them.
        case 300:
            depots.BuyDepot(1, game.player);
            depots.BuildDPS(1);
            depots.BuildBPS(0);
            depots.AddRoute(0, 1);
            break;
    }

    // Prints at 30, 60 and so on up to 300 s, ten times in all.
    if (i % 300 == 0) Print();
}

game.OnDestroy();

void Print()
{
    depots.PopulateCompanyData(out var header, out var research, game.player);
    depots.PopulateData(out var data, game.player);

    Console.WriteLine($"t={Time.time:0}s money {header.money} profit/s {header.profitPerSec:0.##} drones/s {header.dronesPerSec:0.##} research/s {header.researchPerSec:0.##} progress {header.researchProgress:P0}");
    foreach (var field in research.fields)
        if (field.isActive) Console.WriteLine($"  researching {field.name}: {field.curValue} -> {field.nextValue} ({field.curResearch:0}/{field.goalResearch:0})");

    foreach (var depot in data)
    {
        Console.WriteLine($"  {depot.name}{(depot.isOwned ? " (owned)" : $" for sale at {depot.price}")}: local {depot.localDps:0.##}/s of {depot.generatedDps:0.##}, blimps {depot.blimpDps:0.##}/s, available {depot.availableDps:0.#}, demand {depot.demandDps:0.#}, upkeep {depot.upkeep:0.##}/s");
        // Empty squares are skipped, so only built squares show.
        foreach (var square in depot.squares)
            if (square.type != SquareType.Empty) Console.WriteLine($"    square {square.id}: {square.type} power {square.power}");
        foreach (var route in depot.routes)
            Console.WriteLine($"    route {route.id} to {route.destinationName}: {route.numBlimps} blimp(s), loaded {route.currentlyLoaded}/{route.maxCapacity}, {route.distance:0.##}km");
    }
}
