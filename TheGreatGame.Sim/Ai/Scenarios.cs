using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;

namespace TheGreatGame.Sim.Ai;

/// <summary>
/// Ready-made test worlds. The first one: three lords, a start-up economy, rival lands close by.
/// </summary>
public static class Scenarios
{
    public static World ThreeLords(ulong seed)
    {
        // The seed is handed to the World, which owns the random source.
        var world = new World(seed);

        // Each lord rules the climate he was born into: good food, modest wood — there is nowhere to
        // build anything without wood, and a player who starts dead discovers nothing.
        var harbour = world.CreateSettlement("Лесной Брод", new Land()
            .With(Resource.Wood, 1.2f, 6).With(Resource.Fish, 1.0f, 4).With(Resource.Grain, 0.6f, 3)
            .With(Resource.Clay, 0.8f, 3).With(Resource.Sand, 1.0f, 2)
            .With(Resource.Meat, 1.0f, 3).With(Resource.Fruit, 0.8f, 2),
            treasury: 300f, campCapacity: 6);
        harbour.Lord = LordBot.Generous();
        // Harbour and mountain lie 40 apart; the valley lies √(20² + 30²) ≈ 36 from each.
        harbour.X = 0f; harbour.Y = 0f;

        var mountain = world.CreateSettlement("Каменная Гора", new Land()
            .With(Resource.Stone, 1.2f, 4).With(Resource.Grain, 1.0f, 6).With(Resource.Wood, 0.5f, 2)
            .With(Resource.Silver, 1.0f, 2).With(Resource.IronOre, 1.0f, 3).With(Resource.Wool, 1.0f, 3),
            treasury: 300f, campCapacity: 6);
        mountain.Lord = LordBot.Greedy();
        mountain.X = 40f; mountain.Y = 0f;

        var valley = world.CreateSettlement("Тихая Долина", new Land()
            .With(Resource.Grain, 1.3f, 8).With(Resource.Wood, 0.8f, 3).With(Resource.Clay, 1.0f, 3)
            .With(Resource.Olives, 1.0f, 3).With(Resource.Grapes, 1.0f, 2).With(Resource.Fruit, 1.0f, 3)
            .With(Resource.Wool, 1.0f, 2).With(Resource.Sand, 0.8f, 1),
            treasury: 300f, campCapacity: 6);
        valley.Lord = LordBot.Balanced();
        valley.X = 20f; valley.Y = 30f;

        foreach (var s in world.Settlements)
            SettleStarters(world, s);
        return world;
    }

    // A fresh settlement: a stock of food to live on and wood to build with, the settlement founded,
    // its first works and its first households.
    public static void SettleStarters(World world, Settlement s, int families = 4)
    {
        // Stock is added before founding, so Found sees it.
        s.Stock.Add(Resource.Grain, 80f);
        s.Stock.Add(Resource.Wood, 60f);
        Planner.Found(world, s);
        // The first food works follow the land: a farm where grain is at least as rich as fish,
        // a fishery otherwise.
        WorkplaceDef flagship = s.Land.Richness(Resource.Grain) >= s.Land.Richness(Resource.Fish)
            ? Catalog.Farm : Catalog.Fishery;
        // Wage taken from the default policy, since no lord has thought yet.
        var food = world.AddWorkplace(s, flagship, s.Policy.DefaultWage);
        Planner.Settle(world, s, food, flagship);
        if (s.Land.Has(Resource.Wood))
        {
            var wood = world.AddWorkplace(s, Catalog.Woodcutter, s.Policy.DefaultWage);
            Planner.Settle(world, s, wood, Catalog.Woodcutter);
        }
        // Four families by default.
        for (int i = 0; i < families; i++)
            Migration.MoveIn(world.CreateRandomHousehold(), s);
        // Starting families are the colony itself, not arrivals chasing a saying.
        s.Counters.Arrived = 0;
    }
}
