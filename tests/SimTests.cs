/*
 * Runs the simulation with no UI or scene: a seeded three-lord world over 200 days, the rule that
 * lord-only workshops belong to the lord and he may hold only one, and the planner refusing a
 * block on the highway and a paid search the treasury cannot cover.
 */
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Systems;
using Xunit;

namespace TheGreatGame.Tests;

public class SimTests
{
    [Fact]
    public void ThreeLordsLiveTheirDays()
    {
        // A fixed seed of 42 makes every run identical.
        World world = Scenarios.ThreeLords(42);
        int people = world.Population;
        for (int i = 0; i < 200; i++) world.Step();

        Assert.Equal(200, world.Day);
        Assert.Equal(3, world.Settlements.Count);
        Assert.NotEqual(people, world.Population);
        Assert.Contains(world.Settlements, s => s.Houses.Count + s.Workplaces.Count > 2);
        Assert.Contains(world.Events, e => e.Kind == EventKind.Building);
    }

    [Fact]
    public void LordOnlyCraftsAreTheLordsAndHeHoldsOneOfThem()
    {
        World world = Scenarios.ThreeLords(42);
        Settlement s = world.Settlements[0];
        // Epoch 99 sets the epoch far above the starting one, so that only the lord-only rule
        // decides CanBuild.
        s.Epoch = 99;
        WorkplaceDef lordOnly = Catalog.Workplaces.First(d => d.LordOnly && !d.IsExtraction);

        Assert.True(s.CanBuild(lordOnly));
        // Private builders are refused; once the lord holds one such workshop he cannot build
        // another.
        Assert.False(s.CanBuild(lordOnly, privately: true));
        world.AddWorkplace(s, lordOnly, 1f);
        Assert.False(s.CanBuild(lordOnly));
    }

    [Fact]
    public void SurveyRefusesABlockOverTheHighwayAndASearchTheTreasuryCannotPayStaysOpen()
    {
        var world = new World(1);
        Settlement s = world.CreateSettlement("А", new Land(), 1000f, 4);
        world.CreateSettlement("Б", new Land(), 1000f, 4).X = 40f;
        Planner.Found(world, s);
        Spot onRoad = new Spot(150f, 0f);

        BlockSurvey survey = Planner.Survey(s, BlockKind.Homes, onRoad, 90f, 4);

        Assert.False(survey.Ok);
        Assert.Equal("Квартал перекрывает большую дорогу.", survey.Problem);

        Settlement poor = world.CreateSettlement("В", new Land(), 1000f, 4);     // no roads: every spot needs a lane
        // The treasury equals the price of a bare block, which cannot cover a block plus the lanes
        // it needs, so the paid search returns null while the free one succeeds.
        poor.Treasury = new Block(0, BlockKind.Homes, new Spot(0f, 0f), 0f, 4).Cost;
        Assert.Null(Planner.LayOutSomewhere(world, poor, BlockKind.Homes, 4));
        Assert.NotNull(Planner.LayOutSomewhere(world, poor, BlockKind.Homes, 4, free: true));
    }
}
