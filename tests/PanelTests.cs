/*
 * Drives the game's panels through Play's text commands ("press", "key") and checks the rendered
 * screen text against numbers read straight from the simulation via Play.Game. Each test boots a
 * fresh Play, advances days with Days, then compares one panel (overview, laws, market, economy,
 * people, army, region) with the state it should reflect. Several tests also change settlement
 * state directly before pressing buttons, so that the enabled or disabled state of controls and
 * their effects can be checked.
 */
using System.Text.RegularExpressions;
using TheGreatGame.Client.UI;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using Xunit;

namespace TheGreatGame.Tests;

/// <summary>
/// Tests sharing the "Engine" collection run one after another, never in parallel; they all go
/// through the single GameSession.Instance and one Unity scene.
/// </summary>
[Collection("Engine")]
public class PanelTests
{
    /// <summary>
    /// Calls Step on the session n times, without frames or speed buttons; n of 0 or less does
    /// nothing.
    /// </summary>
    static void Days(int n)
    {
        for (int i = 0; i < n; i++) Play.Game.Step();
    }

    [Fact]
    public void OverviewShowsTheTownItsMonthAndProclaimsTheEpoch()
    {
        var play = new Play();
        Settlement s = Play.Game.Player;
        // Before any day has passed the overview shows its no-data placeholder; escape closes the
        // panel so the next press renders it again.
        Assert.Contains("Пока нет данных", play.Do("press Обзор"));
        play.Do("key escape");

        // Thirty-one steps give more than the 30-day window that the monthly lines compare
        // against.
        Days(31);
        string screen = play.Do("press Обзор");
        // MonthAgo is read right after rendering, with no step in between, so the expected wage
        // delta uses the same snapshot the panel used.
        var then = Play.Game.MonthAgo;
        Assert.Contains($"{s.Population} · жителей", screen);
        Assert.Contains($"{s.Households.Count} · семей", screen);
        Assert.Contains($"{UiKit.Coins(s.Treasury)} · в казне", screen);
        Assert.Contains($"{UiKit.Signed(s.Treasury - Play.Game.TreasuryMonthAgo)} · казна за 30 дней", screen);
        Assert.Contains("За 30 дн.", screen);
        // Wages show as an outflow: the cumulative WagesPaid counter minus its value a month ago,
        // with a minus sign in front.
        Assert.Contains($"Зарплаты · −{UiKit.Coins(s.Counters.WagesPaid - then.WagesPaid)}", screen);
        Assert.Contains("Плохое жильё", screen);
        Assert.Contains("Сейчас: «Основание»", screen);
        // The epoch cannot be advanced yet, so the button carries the {disabled} marker.
        Assert.Contains("[Провозгласить эпоху] {disabled}", screen);

        // Ten wooden houses, each with a newly created household moved in, plus a treasury of 500
        // satisfy Epochs.CanAdvance, which is checked before the button is pressed.
        for (int i = 0; i < 10; i++)
        {
            Play.Game.World.AddHouse(s, Catalog.WoodenHouse);
            Migration.MoveIn(Play.Game.World.CreateHousehold(3, 3, 20f), s);
        }
        s.Treasury = 500f;
        Assert.True(Epochs.CanAdvance(s));
        // Escape and reopen so the overview re-renders with the button enabled before it is
        // pressed.
        screen = play.Do("key escape", "press Обзор", "press Провозгласить эпоху");

        // Proclaiming moves the epoch from 1 to 2 and takes 300 from the 500 treasury, leaving
        // 200; the button is disabled again afterwards.
        Assert.Equal(2, s.Epoch);
        Assert.Equal(200f, s.Treasury);
        Assert.Contains("Сейчас: «Деревня»", screen);
        Assert.Contains("[Провозгласить эпоху] {disabled}", screen);
    }

    [Fact]
    public void LawsSteppersSwitchAndBracketsSetThePolicy()
    {
        var play = new Play();
        Policy p = Play.Game.Player.Policy;
        // "press + @ Label" clicks the plus or minus stepper on the row with that label; each
        // listed control is stepped once, the granary checkbox is toggled once, and two profit-tax
        // brackets are added, stepped and one deleted by its ✕.
        string screen = play.Do("press Законы",
            "press + @ Налог с зарплат", "press + @ Рыночная пошлина", "press + @ Налог на роскошь",
            "press + @ Тягло, в год", "press − @ Порог тягла", "press + @ Цена участка", "press − @ Земельный налог",
            "press + @ Доля ополчения", "press + @ Дружина, мест", "press − @ Жалованье дружинника",
            "press + @ Ставка для новых мест", "press − @ Оплата подряда в день",
            "press Открывать амбар в нехватку еды",
            "press Добавить ступень", "press Добавить ступень", "press + @ 10 в день", "press − @ 20%", "press ✕ @ 0 в день");

        // Expected values are the policy after one step of each pressed control; the wage tax line
        // on screen must show the same 11%.
        Assert.Equal(0.11f, p.TaxRate, 4);
        Assert.Equal(0.06f, p.MarketFee, 4);
        Assert.Equal(0.05f, p.LuxuryTax, 4);
        Assert.Equal(0.005f, p.WealthTaxRate, 4);
        Assert.Equal(900f, p.WealthTaxFloor);
        Assert.Equal(10f, p.PlotPrice);
        Assert.Equal(0f, p.LandTax);
        Assert.Equal(1f / 30 + 1f / 300, p.LevyRate, 4);
        Assert.Equal(1, p.RetinueSize);
        Assert.Equal(6.5f, p.SoldierWage);
        Assert.Equal(6.5f, p.DefaultWage);
        Assert.Equal(6f, p.ConstructionWage);
        // A single press turned the granary option off, so it started on; the checkbox now renders
        // as "[ ]".
        Assert.False(p.OpenGranaryInShortage);
        // Single fails unless exactly one bracket is left: one step moved its threshold to 11 a
        // day and one moved its rate to 15%.
        var bracket = Assert.Single(p.ProfitTax.Brackets);
        Assert.Equal(11f, bracket.minIncome);
        Assert.Equal(0.15f, bracket.rate, 4);
        Assert.Contains("Налог с зарплат · [−] · 11% · [+]", screen);
        Assert.Contains("[ ] Открывать амбар в нехватку еды", screen);
    }

    [Fact]
    public void MarketShowsPricesSetsAReserveWidensAndCharts()
    {
        var play = new Play();
        Settlement s = Play.Game.Player;
        // Five days give the market prices and a price history to show.
        Days(5);
        string screen = play.Do("press Рынок");
        // Screen numbers use UiKit.Ru formatting, so expected strings are built with the same
        // culture and pattern.
        Assert.Contains("Индекс цен " + Markets.PriceIndex(Play.Game.World, s).ToString("0.00", UiKit.Ru), screen);
        Assert.Contains("кошелёк внешних купцов " + UiKit.Coins(Play.Game.World.Merchants.Purse), screen);
        Assert.Contains("Зерно\n" + s.Market.Price(Resource.Grain).ToString("0.00", UiKit.Ru), screen);
        // Iron stays hidden until the show-all-goods toggle is pressed.
        Assert.DoesNotContain("Железо", screen);

        // Two plus presses on the Wood row raise its reserve to 20; then all goods are shown and
        // pressing the Wood row opens its chart, titled with the history length in days.
        screen = play.Do("press + @ Дерево", "press + @ Дерево", "press Показывать все товары", "press Дерево");

        Assert.Equal(20f, s.Policy.Reserve(Resource.Wood));
        Assert.Contains("[−] · 20 · [+]", screen);
        Assert.Contains("Железо", screen);
        Assert.Contains($"Дерево: цена за {Play.Game.PriceHistory.Count} дн.", screen);
    }

    [Fact]
    public void EconomyRowsSetWageLeaseIdleAndDemolish()
    {
        var play = new Play();
        Settlement s = Play.Game.Player;
        // Single throws unless the starting town has exactly one farm and one woodcutter's hut.
        Workplace farm = s.Workplaces.Single(w => w.Def == Catalog.Farm);
        Workplace wood = s.Workplaces.Single(w => w.Def == Catalog.Woodcutter);
        Days(2);

        // One wage step on the farm, one step of the lease share, then the farm is offered for
        // lease and the hut is idled.
        string screen = play.Do("press Хозяйство", "press + @ Ферма", "press + @ Оброк при сдаче в аренду",
            "press Сдать в аренду @ Ферма", "press Простой @ Хижина лесоруба");
        Assert.Equal(6.25f, farm.Wage);
        Assert.True(farm.OfferedForLease);
        Assert.Equal(0.25f, farm.OfferedObrokShare, 4);
        Assert.Contains("лорд · ищет арендатора (25%)", screen);
        // Idling also empties the workplace's worker list.
        Assert.True(wood.Idle);
        Assert.Empty(wood.Workers);
        Assert.Contains("лорд · простой", screen);

        // Withdrawing the offer, restarting the hut and then demolishing it removes the hut from
        // Workplaces and from the panel, while the farm row offers a lease again.
        screen = play.Do("press Отозвать @ Ферма", "press Запустить @ Хижина лесоруба", "press Снести @ Хижина лесоруба");
        Assert.False(farm.OfferedForLease);
        Assert.False(wood.Idle);
        Assert.DoesNotContain(wood, s.Workplaces);
        Assert.DoesNotContain("Хижина лесоруба", screen);
        Assert.Contains("[Сдать в аренду]", screen);
    }

    [Fact]
    public void PeopleShowFiguresCompositionWorriesMigrationAndFamilies()
    {
        var play = new Play();
        Settlement s = Play.Game.Player;
        // A nonzero levy rate ensures that after two days some people serve, so the army row of
        // the legend has members.
        s.Policy.LevyRate = 0.1f;
        Days(2);
        string screen = play.Do("press Люди");

        Assert.Contains($"{s.Population} · жителей", screen);
        Assert.Contains($"{s.WorkerCount} · работников", screen);
        Assert.NotEmpty(s.Levy);
        Assert.Contains($"В войске\n{s.Levy.Count} (", screen);
        // Adds up the counts from the four legend rows (working, jobless, in the army, children
        // and elders); they must account for the whole population.
        int legend = Regex.Matches(screen, @"(?:Работают|Без работы|В войске|Дети и старики)\n(\d+) \(").Sum(m => int.Parse(m.Groups[1].Value));
        Assert.Equal(s.Population, legend);
        Assert.Contains("Что тревожит недовольных", screen);
        // The bad-housing worry counts households with no home and satisfaction below 0.6.
        Assert.Contains($"плохое жильё: {s.Households.Count(h => h.Home == null && h.Satisfaction < 0.6f)} сем.", screen);
        Assert.Contains($"Пришли семей: {s.Counters.Arrived - Play.Game.MonthAgo.Arrived}", screen);
        // Each household's head name must appear at the end of a line in the family list.
        foreach (var h in s.Households) Assert.Contains(h.HeadName + "\n", screen);
    }

    [Fact]
    public void ArmyRaidsANeighbourThatCanBeRaidedAndSaysWhyNotTheOther()
    {
        var play = new Play();
        Settlement s = Play.Game.Player;
        World world = Play.Game.World;
        Settlement harbour = world.Settlements[0];
        // Three plus presses give the retinue three places; the two weapons added below make the
        // panel show 2 armed and 0 armoured.
        play.Do("press Законы", "press + @ Дружина, мест", "press + @ Дружина, мест", "press + @ Дружина, мест", "key escape");
        s.Stock.Add(Resource.Weapons, 2f);
        // Raising this neighbour to epoch 2 lets it be raided, while the other neighbour is still
        // refused with the founders line.
        harbour.Epoch = 2;
        Days(3);

        string screen = play.Do("press Войско");
        Assert.Equal(3, s.Retinue.Workers.Count);
        Assert.Contains("3 / 3 · дружина", screen);
        Assert.Contains("2 / 0 · с оружием / в доспехах", screen);
        Assert.Contains("основатели не нападают друг на друга {bad}", screen);
        Assert.Contains($"{s.Retinue.Workers[0].Name} · дружина · ", screen);

        // One raid yields exactly one battle with the player as attacker, a war event naming both
        // towns, and a 30-day rest shown as a bad line.
        screen = play.Do("press Набег @ Лесной Брод");
        var battle = Assert.Single(world.Battles);
        Assert.Same(s, battle.Attacker);
        Assert.Contains(world.Events, e => e.Kind == EventKind.War && e.Text.StartsWith("Тихая Долина напал на Лесной Брод"));
        Assert.Contains("войско отдыхает ещё 30 дн. {bad}", screen);

        // Лесной Брод strikes back under its grudge; then the player's answer is a return blow.
        harbour.Policy.LevyRate = 0.5f;
        // With half the people levied, the neighbour's raid on the player returns a result after
        // one day; 30 more days end the player's rest, so the army panel now offers a return blow.
        Days(1);
        Assert.NotNull(Warfare.Raid(world, harbour, s));
        Days(30);
        // Opening the overview first makes the army panel render anew when pressed.
        Assert.Contains("да — ответный удар", play.Do("press Обзор", "press Войско"));
    }

    [Fact]
    public void RegionListsTownsRulersPricesCaravansAndWars()
    {
        var play = new Play();
        World world = Play.Game.World;
        Days(15);
        // A war added directly on the current day shows in the wars list as "0 дн. назад".
        world.Wars.Add(new War(world.Settlements[1], world.Settlements[0], world.Day));
        string screen = play.Do("press Регион");

        // Each town row lists name, "вы" for the player or the bot's Style followed by "лорд",
        // epoch name and population; the cast throws if a non-player lord is not a LordBot.
        foreach (var s in world.Settlements)
            Assert.Contains($"{s.Name} · {(s == Play.Game.Player ? "вы" : ((Sim.Ai.LordBot)s.Lord).Style + " лорд")} · {Epochs.Name(s.Epoch)} · {s.Population} · ", screen);
        Assert.Contains($" · {Play.Game.Player.Market.Price(Resource.Grain).ToString("0.0", UiKit.Ru)} · ", screen);
        Assert.Contains("Тихая Долина · вы", screen);
        // First throws if no caravan has set out within the 15 days.
        var caravan = world.Caravans.First();
        Assert.Contains($"{caravan.From.Name} · {caravan.To.Name} · {ResourceInfo.DisplayName(caravan.Resource).ToLowerInvariant()}", screen);
        Assert.Contains("Каменная Гора · Лесной Брод · 0 дн. назад", screen);
    }
}
