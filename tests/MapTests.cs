/*
 * Plays the map and its overlays through Play.Do and checks the screen text against the game's
 * state: taking over another town, the Escape menu and quitting, the F3 panel and its graphics
 * switches, the chronicle and raid toasts, goals, advice, town labels, and the inspector opened by
 * clicking things on the map. Clicks are found by setting world points on the ground and passing
 * them through the main camera. A helper stages raids directly through the simulation.
 */
using TheGreatGame.Client.UI;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace TheGreatGame.Tests;

[Collection("Engine")]
public class MapTests
{
    static WorldView View => UnityEngine.Object.FindAnyObjectByType<WorldView>();

    /// <summary>The player's click on a spot of the map: its pixel through the camera.</summary>
    static string Click(Vector3 world)
    {
        var at = Camera.main.WorldToScreenPoint(View.Land.OnGround(world));
        // The "0" format rounds the pixel to a whole number, so the line carries no decimal
        // separator whatever the culture.
        return $"click {at.x:0} {at.y:0}";
    }

    [Fact]
    public void ChoosingATownInThePickerTakesItOver()
    {
        var play = new Play();
        var valley = Play.Game.Player;
        var steward = Play.Game.Steward;
        // Choosing Каменная Гора makes it the player's town with the steward as its lord, and the
        // old town's lord must no longer be the steward fetched before the choice.
        string screen = play.Do("choose Каменная Гора", "frames 20");

        Assert.Equal("Каменная Гора", Play.Game.Player.Name);
        Assert.Equal(Play.Game.Steward, Play.Game.Player.Lord);
        Assert.NotSame(steward, valley.Lord);
        Assert.Contains("▾Каменная Гора", screen);
        Assert.Contains("• " + Advisor.For(Play.Game.Player)[1].Text, screen);
        // The lord's figure must stand within 1 of the point beside the new market, measured on x
        // and z only, so its height does not count.
        var gate = View.Town(Play.Game.Player).Market + new Vector3(-10f, 0f, 14f);
        var lord = UnityEngine.Object.FindAnyObjectByType<GameUI>().Rig.Lord.transform.position;
        Assert.True(new Vector2(lord.x - gate.x, lord.z - gate.z).magnitude < 1f);
    }

    [Fact]
    public void EscapeOpensTheMenuWhichPausesResumesAndQuits()
    {
        var play = new Play();
        // Escape opens the menu and drops the speed to 0; Продолжить must close it and bring back
        // ▶▶▶, speed index 3.
        string screen = play.Do("press ▶▶▶", "key escape");
        Assert.Contains("[Продолжить]", screen);
        Assert.Equal(0, Play.Game.SpeedIndex);

        screen = play.Do("press Продолжить", "frames 20");
        Assert.DoesNotContain("[Продолжить]", screen);
        Assert.Contains("[▶▶▶] {selected}", screen);

        // After the debug panel is opened from the menu, the speed is back at 3, and F3 closes the
        // panel.
        screen = play.Do("key escape", "press Отладка и производительность (F3)", "frames 20");
        Assert.Contains("Отладка  (F3)", screen);
        Assert.Equal(3, Play.Game.SpeedIndex);
        play.Do("key f3");

        // The finally puts Application.quitting back to false by reflection even when the
        // assertion fails, so later tests in the collection don't see a quitting game.
        try
        {
            play.Do("key escape", "press Выйти из игры");
            Assert.True(Application.quitting);
        }
        finally { typeof(Application).GetProperty(nameof(Application.quitting))!.SetValue(null, false); }
    }

    [Fact]
    public void F3ShowsTheFiguresAndItsSwitchesChangeTheSettings()
    {
        var play = new Play();
        string screen = play.Do("key f3", "frames 20");
        Assert.Contains("Симуляция: день 0, шаг", screen);
        Assert.Contains($"жителей в регионе {Play.Game.World.Population}", screen);
        Assert.Contains($"Нарисовано: людей {View.PeopleDrawn}, зданий {View.BuildingsDrawn}", screen);
        Assert.True(View.BuildingsDrawn > 0);

        // Each press flips one setting: VSync count to 0, camera shadows off, render scale to 0.5;
        // the summary line then reads 50% and VSync off.
        screen = play.Do("press VSync", "press Тени", "press 50%", "frames 20");
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.False(Camera.main.GetUniversalAdditionalCameraData().renderShadows);
        Assert.Equal(0.5f, urp.renderScale);
        Assert.Contains("рендер 50%, VSync выкл", screen);

        play.Do("press 75%");
        Assert.Equal(0.75f, urp.renderScale);
        // Pressing VSync and Тени again turns them back on and 100% restores the scale, undoing
        // the earlier presses; F3 then closes the panel.
        play.Do("press VSync", "press Тени", "press 100%", "key f3");
        Assert.Equal(1, QualitySettings.vSyncCount);
        Assert.DoesNotContain("Отладка  (F3)", play.Do("frames 2"));
    }

    [Fact]
    public void TheChronicleListsTheNewestEventsHidesAndOpensTheirTab()
    {
        var play = new Play();
        // Ten frames of 180 run at top speed, then ❚❚ pauses; the newest event must show with its
        // day, town and text.
        string screen = play.Do("press ▶▶▶▶", "frames 10 180", "press ❚❚", "frames 2 0.1");
        var newest = Play.Game.World.Events[^1];
        Assert.Contains($"День {newest.Day} · {newest.Settlement.Name} · {newest.Text}", screen);

        // The tab toggle hides the list, leaving no День line, and a second press shows it again.
        Assert.DoesNotContain("День ", play.Do("press .tab-toggle", "frames 2"));
        Assert.Contains("День ", play.Do("press .tab-toggle", "frames 2"));

        var famine = Play.Game.World.Events.Last(e => e.Settlement == Play.Game.Player && e.Kind == EventKind.People);
        // Pressing the last People event of the player's own town opens the Люди tab.
        Assert.Contains("[Люди] {selected}", play.Do($"press {famine.Text}", "frames 2"));

        // Past World.ChronicleLength the list is trimmed, and its newest 80 lines still show.
        var other = Play.Game.World.Settlements[0];
        // Logging ChronicleLength lines from another town fills the chronicle, so the next line
        // makes it trim.
        for (int i = 0; i < World.ChronicleLength; i++) Play.Game.World.Log(other, EventKind.Economy, "Торг " + i);
        play.Do("press ✕", "press ❚❚", "frames 20 0.1");
        Play.Game.World.Log(other, EventKind.Economy, "Последний торг");
        screen = play.Do("press ❚❚", "frames 20 0.1");
        Assert.Contains("Последний торг\n", screen);
        // Of the 80 newest lines one is Последний торг, so 79 Торг lines remain and Торг 421 is
        // the oldest shown; the trailing newline makes each check match a whole line, not the
        // start of a longer number.
        Assert.Contains("Торг 421\n", screen);
        Assert.DoesNotContain("Торг 420\n", screen);
        // Pressing a line of another town opens the Регион tab.
        Assert.Contains("[Регион] {selected}", play.Do("press Последний торг", "frames 2"));
    }

    [Fact]
    public void ARaidOnThePlayersTownRaisesAToastAndPausesTime()
    {
        var play = new Play();
        var world = Play.Game.World;
        var me = Play.Game.Player;
        // A chronicle already trimmed to its length: the toasts must still rise.
        for (int i = 0; i < World.ChronicleLength; i++) world.Log(world.Settlements[0], EventKind.War, "Чужая война " + i);
        // At ▶▶ these wars between other towns raise no toast.
        Assert.DoesNotContain("Война · Чужая война", play.Do("press ▶▶", "frames 1 90", "frames 2 0.1"));

        me.Epoch = 2;                           // the younger neighbours may now strike first
        // A raid on the player's town must raise a war toast naming both towns and pause time,
        // speed index 0.
        Raid(world.Settlements[0], me);
        string screen = play.Do("frames 1 90", "frames 2 0.1");
        Assert.Contains("Война · Лесной Брод напал на Тихая Долина", screen);
        Assert.Equal(0, Play.Game.SpeedIndex);

        play.Do("press .compact", "press ▶▶");  // the raid switch off
        // With the switch off a second raid still gets its toast, but the speed stays at ▶▶, index
        // 2.
        Raid(world.Settlements[1], me);
        Assert.Contains("Война · Каменная Гора напал на Тихая Долина", play.Do("frames 1 90", "frames 2 0.1"));
        Assert.Equal(2, Play.Game.SpeedIndex);
    }

    static void Raid(Settlement foe, Settlement town)
    {
        // The foe's first worker is put into its levy before the raid, and the raid must not give
        // null.
        foe.Levy.Add(foe.Households.SelectMany(h => h.Members).First(p => p.IsWorker));
        Assert.NotNull(Warfare.Raid(Play.Game.World, foe, town));
    }

    [Fact]
    public void GoalsFoldAndUnfoldAMarkInspectsAndAdviceOpensItsTab()
    {
        var play = new Play();
        // The first unfinished goal shows; pressing the goals title folds the list to ▸ and hides
        // it, and pressing again unfolds it.
        var goal = Goals.For(Play.Game.Player).First(g => !g.Done).Text;
        Assert.Contains(goal, play.Do("frames 2"));
        string screen = play.Do("press .goals-title");
        Assert.Contains("▸", screen);
        Assert.DoesNotContain(goal, screen);
        Assert.Contains(goal, play.Do("press .goals-title"));

        // The folded screen does not show the camp yet; pressing the problem mark opens its
        // description.
        Assert.DoesNotContain("Лагерь переселенцев", screen);
        Assert.Contains("Лагерь переселенцев\nЗдесь живут семьи", play.Do("press .problem-mark", "frames 2"));

        // The player's first advice is about building, so pressing it opens the Стройка tab.
        Assert.Equal(AdviceTopic.Build, Advisor.For(Play.Game.Player)[0].Topic);
        Assert.Contains("[Стройка] {selected}", play.Do("press .advice", "frames 2"));
    }

    [Fact]
    public void EachTownIsLabelledWithItsNameEpochAndPeople()
    {
        var play = new Play();
        // After 25 scroll steps of -1, every town's label must read its name, then its epoch name
        // and population on the next line.
        string screen = play.Do(Enumerable.Repeat("scroll -1", 25).Append("frames 2").ToArray());
        foreach (var town in Play.Game.World.Settlements)
            Assert.Contains($"{town.Name}\n{Epochs.Name(town.Epoch)} · {town.Population} жит.", screen);
    }

    [Fact]
    public void ALeftClickOnTheMapOpensTheThingInTheInspectorOutlined()
    {
        var play = new Play();
        var town = View.Town(Play.Game.Player);
        var farm = Play.Game.Player.Workplaces.First(w => w.Def == Catalog.Farm);
        // No plan overlay is drawn before anything is picked; clicking the farm's plot opens it
        // and draws the overlay once, its outline.
        Assert.DoesNotContain("Plan overlay", play.Do("frames 2"));

        string screen = play.Do(Click(town.PlotOf(farm, farm.Def)), "frames 2");
        Assert.Contains("Ферма\nЗерно: 4 в день на работника", screen);
        Assert.Contains("Flat quad / Plan overlay: 1 draws", screen);
        Assert.Contains("Ваша резиденция", play.Do(Click(town.Keep), "frames 2"));
        Assert.Contains("Рынок\nЦены складываются", play.Do(Click(town.Market), "frames 2"));
        Assert.Contains("Лагерь переселенцев", play.Do(Click(town.Camp), "frames 2"));
    }

    [Fact]
    public void TheInspectorRunsALordsWorkplace()
    {
        var play = new Play();
        var farm = Play.Game.Player.Workplaces.First(w => w.Def == Catalog.Farm);
        play.Do(Click(View.Town(Play.Game.Player).PlotOf(farm, farm.Def)), "press +");
        // One + on the inspected farm sets its wage to 6.25.
        Assert.Equal(6.25f, farm.Wage);

        // Closing idles the farm and its button turns to Открыть, and back; leasing offers it for
        // 20% of output and can be withdrawn.
        Assert.Contains("[Открыть]", play.Do("press Закрыть (простой)"));
        Assert.True(farm.Idle);
        Assert.Contains("[Закрыть (простой)]", play.Do("press Открыть"));
        Assert.False(farm.Idle);

        Assert.Contains("Ищем мастера: оброк 20% продукции.", play.Do("press Сдать в аренду"));
        Assert.True(farm.OfferedForLease);
        play.Do("press Отозвать аренду");
        Assert.False(farm.OfferedForLease);

        // Demolishing removes the farm from the town, frees the plot and takes the button away.
        string screen = play.Do("press Снести", "frames 20 0.1");
        Assert.DoesNotContain(farm, Play.Game.Player.Workplaces);
        Assert.Contains("Снесено: Ферма. Участок свободен.", screen);
        Assert.DoesNotContain("[Снести]", screen);
    }

    [Fact]
    public void TheInspectorSetsASitesWage()
    {
        var play = new Play();
        // A farm site is started directly at wage 5; + raises it by 0.5 to 5.5, shown with a
        // decimal comma.
        Planner.Prepare(Play.Game.World, Play.Game.Player, Catalog.Farm);
        var site = Play.Game.World.StartConstruction(Play.Game.Player, Catalog.Farm, 5f);
        string screen = play.Do("frames 2", Click(View.Town(Play.Game.Player).PlotOf(site, site.Def)));
        Assert.Contains("Стройка: Ферма", screen);
        Assert.Contains("Сделано 0 из 10 человеко-дней", screen);

        Assert.Contains("Плата в день · [−] · 5,5 · [+]", play.Do("press +"));
        Assert.Equal(5.5f, site.Wage);
    }

    [Fact]
    public void TheSeatMarketAndCampOpenTheirTabs()
    {
        var play = new Play();
        var town = View.Town(Play.Game.Player);
        play.Do(Click(town.Keep));
        foreach (var tab in new[] { "Обзор", "Законы", "Войско" })
        {
            // Each seat tab, pressed beside the seat's name, must open selected.
            Assert.Contains($"[{tab}] {{selected}}", play.Do($"press {tab} @ Ваша резиденция", "frames 2"));
            play.Do("key escape");                   // back to the map, the seat still inspected
        }
        // The market's and camp's buttons open the Рынок and Стройка tabs.
        Assert.Contains("[Рынок] {selected}", play.Do(Click(town.Market), "press Все цены и графики", "frames 2"));
        Assert.Contains("[Стройка] {selected}", play.Do("key escape", Click(town.Camp), "press Строить дома", "frames 2"));
    }
}
