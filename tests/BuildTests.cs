/*
 * Plays the build screen as a person would, through Play.Do's typed lines (keys, presses on
 * labelled buttons, mouse moves and clicks at screen pixels, frame runs), and checks the screen
 * text each call returns against the player's town. The helpers turn town spots into pixels
 * through the main camera and lay a homes block that later tests build on. Category cards, the
 * survey and layout of a block, roads and their cost, the build queue, removing blocks and the
 * side panel's sites are then checked in turn.
 */
using System.Globalization;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using UnityEngine;
using Xunit;

namespace TheGreatGame.Tests;

/// <summary>
/// Sharing the Engine collection makes xUnit run these tests one after another with the others in
/// it, never in parallel, since they all act on the same static game and scene.
/// </summary>
[Collection("Engine")]
public class BuildTests
{
    /// <summary>
    /// Read anew from Play.Game on each use, never cached.
    /// </summary>
    static Settlement Town => Play.Game.Player;

    /// <summary>Where a town spot is on the screen, as the mouse reaches it.</summary>
    static string Px(Spot p)
    {
        var view = UnityEngine.Object.FindAnyObjectByType<WorldView>();
        var s = Camera.main.WorldToScreenPoint(view.Land.OnGround(view.Town(Town).At(p)));
        // The point must fall inside a 1920 by 1080 screen with positive z, in front of the
        // camera; otherwise a click there would miss, so the test fails here naming the spot.
        Assert.True(s.x is > 0 and < 1920 && s.y is > 0 and < 1080 && s.z > 0, $"{p.X}, {p.Z} is off the screen");
        // The invariant culture writes the pixel with a dot as decimal separator whatever the
        // machine's culture.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1}", s.x, s.y);
    }

    /// <summary>A homes block laid out by the player at (90, 0), open ground by the main road.</summary>
    static Block LayHomes(Play play)
    {
        // B opens building, ten frames run, the homes card is chosen, a click lays the block at
        // (90, 0) and Escape drops the tool; the last block in the plan is taken as the one just
        // laid.
        play.Do("key b", "frames 10", "press Жилой квартал", "click " + Px(new Spot(90f, 0f)), "key escape");
        return Town.Plan.Blocks[^1];
    }

    [Fact]
    public void TheCategoriesListTheirCards()
    {
        var play = new Play();
        string plan = play.Do("key b", "frames 2");
        Assert.Contains("[Стройка] {selected}", plan);
        foreach (var card in new[] { "[Жилой квартал 4 за участок]", "[Ремесленный квартал 6 за участок]", "[Угодья 5 за участок]", "[Дорога 1 за 10 м]" })
            Assert.Contains(card, plan);

        play.Do("key b", "frames 2");
        Assert.Contains("[Жильё]", play.Do("press Стройка"));
        // Each tab must be selected and show its card, while the card listed before it (the block
        // card for the first tab, then the previous tab's building) must be gone.
        foreach (var (tab, card, absent) in new[]
        {
            ("Жильё", "[Изба дерево 20]", "Жилой квартал 4"),
            ("Промыслы", "[Ферма дерево 15]", "Изба"),
            ("Мастерские", "[Гончарня дерево 10, глина 10]", "Ферма"),
            ("Прочее", "[Расчистка леса под пашню без материалов]", "Гончарня"),
        })
        {
            string screen = play.Do("press " + tab);
            Assert.Contains($"[{tab}] {{selected}}", screen);
            Assert.Contains(card, screen);
            Assert.DoesNotContain(absent, screen);
        }
    }

    [Fact]
    public void ABlockIsSurveyedTurnedSizedAndLaidOut()
    {
        var play = new Play();
        // A mouse move without a click only surveys: the checks read land, overlap, the 37 m road
        // link and the 300 in the treasury while nothing is laid.
        string screen = play.Do("key b", "frames 10", "press Жилой квартал", "mouse " + Px(new Spot(90f, 0f)));
        Assert.Contains("На земле города", screen);
        Assert.Contains("Не задевает другие кварталы и дороги", screen);
        Assert.Contains("Подключение к дороге: 37 м", screen);
        Assert.Contains("Хватает казны (300)", screen);

        int blocks = Town.Plan.Blocks.Count;
        // 2×2 gives four plots of 14 m and R turns the block; the click at (0, 280) falls outside
        // the town, so it is refused and the block count stays.
        screen = play.Do("press 2×2", "key r", "click " + Px(new Spot(0f, 280f)));
        Assert.Contains("[2×2] {selected}", screen);
        Assert.Contains("4 участков по 14 м", screen);
        Assert.Contains("Квартал выходит за пределы города.", screen);
        Assert.Equal(blocks, Town.Plan.Blocks.Count);

        float treasury = Town.Treasury;
        // At (-150, 60) the block fits and is laid; its cost must come out of the treasury, and
        // the <= lets the treasury drop by more than that.
        screen = play.Do("click " + Px(new Spot(-150f, 60f)));
        var block = Town.Plan.Blocks[^1];
        Assert.Contains("Размечено: Жилой квартал, участков 4.", screen);
        Assert.Equal((BlockKind.Homes, 4), (block.Kind, block.Plots.Count));
        Assert.True(block.Along.Z > 0.2f);                 // turned by R
        Assert.True(Town.Treasury <= treasury - block.Cost);
    }

    [Fact]
    public void ARoadIsLaidPointByPoint()
    {
        var play = new Play();
        play.Do("key b", "frames 10");
        string a = Px(new Spot(60f, 60f)), b = Px(new Spot(120f, 60f)), c = Px(new Spot(120f, 120f));
        // Points at (60, 60), (120, 60) and (120, 120) make two 60 m legs, 120 m in all; Backspace
        // drops the last point to leave 60 m, and Сбросить clears every point.
        string screen = play.Do("press Дорога", "frames 20", "click " + a, "frames 20", "click " + b, "frames 20", "click " + c);
        Assert.Contains("Длина 120 м, точек 3", screen);
        Assert.Contains("Длина 60 м, точек 2", play.Do("key backspace"));
        Assert.Contains("Длина 0 м, точек 0", play.Do("press Сбросить"));

        int roads = Town.Plan.Roads.Count;
        float treasury = Town.Treasury;
        // Two points 60 m apart cost 6 coins, matching the card's 1 per 10 m: 60 / 10 = 6; Enter
        // lays it as an ordinary road.
        screen = play.Do("frames 20", "click " + a, "frames 20", "click " + b, "frames 20", "key enter");
        Assert.Contains("Дорога проложена: 6 монет.", screen);
        Assert.Equal(roads + 1, Town.Plan.Roads.Count);
        Assert.Equal(RoadKind.Road, Town.Plan.Roads[^1].Kind);
        Assert.Equal(treasury - 6f, Town.Treasury, 0.1f);

        // The Проложить button lays the second road, (120, 60) to (120, 120), as Enter did.
        play.Do("frames 20", "click " + b, "frames 20", "click " + c, "frames 20", "press Проложить");
        Assert.Equal(roads + 2, Town.Plan.Roads.Count);
    }

    [Fact]
    public void OrdersAreQueuedAndStartedNextDay()
    {
        var play = new Play();
        var block = LayHomes(play);
        var plot = block.Plots[0];
        string screen = play.Do("press Жильё", "press Изба");
        Assert.Contains("Свободных участков: 6 (жилой квартал)", screen);
        // The first hut goes on the clicked plot, the second, ordered on the nearest plot, must
        // take another one, and the forest clearing takes no plot at all.
        play.Do("click " + Px(plot.At), "press Заказать на ближайшем участке", "press Прочее", "press Расчистка леса под пашню", "press Заказать");
        var queue = Town.BuildQueue;
        Assert.Equal(3, queue.Count);
        Assert.Equal(("Изба", plot), (queue[0].Def.Name, queue[0].Plot));
        Assert.True(queue[1].Def.Name == "Изба" && queue[1].Plot != null && queue[1].Plot != plot);
        Assert.Equal(("Расчистка леса под пашню", null), (queue[2].Def.Name, queue[2].Plot));

        // At the top speed, after 50 frames run with 0.5 each, all three orders have left the
        // queue as sites and the clicked plot holds one.
        play.Do("press ▶▶▶▶", "frames 50 0.5");
        Assert.Empty(Town.BuildQueue);
        Assert.Equal(3, Town.Sites.Count);
        Assert.IsType<ConstructionSite>(plot.Occupant);
    }

    [Fact]
    public void AnEmptyBlockIsSelectedAndRemovedABuiltOneStays()
    {
        var play = new Play();
        // Blocks[0] is the town's first block; its plots are not empty, so it may not be removed
        // and shows no remove button.
        var fields = Town.Plan.Blocks[0];
        var block = LayHomes(play);
        string screen = play.Do("click " + Px(fields.Plots[0].At));
        Assert.Contains("Разметку можно убрать, только пока на участках ничего нет.", screen);
        Assert.DoesNotContain("[Убрать разметку]", screen);

        screen = play.Do("click " + Px(block.Plots[0].At));
        Assert.Contains("Занято участков: 0 из 6", screen);
        screen = play.Do("press Убрать разметку");
        Assert.Contains("Разметка убрана.", screen);
        // Only the first block remains, and no road is left tied to the removed block.
        Assert.Equal(new[] { fields }, Town.Plan.Blocks);
        Assert.DoesNotContain(Town.Plan.Roads, r => r.Block == block);
    }

    [Fact]
    public void TheSidePanelListsSitesWithWagesAndOrdersToCancel()
    {
        var play = new Play();
        LayHomes(play);
        play.Do("press Жильё", "press Изба", "press Заказать на ближайшем участке", "press ▶▶▶▶", "frames 50 0.5", "press ❚❚");
        var site = Assert.Single(Town.Sites);
        float wage = site.Wage;
        // A second hut is ordered and stays queued; Escape closes the card, and the + beside the
        // daily-wage label raises the site's wage by 0.5.
        string screen = play.Do("press Заказать на ближайшем участке", "key escape", "press + @ Плата в день");
        Assert.Equal(wage + 0.5f, site.Wage);
        Assert.Contains("подряд лорда", screen);
        Assert.Contains("Ждут начала", screen);
        Assert.Contains("начнут завтра", screen);

        // Cancelling the one waiting order empties the queue.
        screen = play.Do("press Отменить");
        Assert.Empty(Town.BuildQueue);
        Assert.Contains("Очередь пуста.", screen);
    }
}
