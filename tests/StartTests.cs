/*
 * Checks the starting screen and the speed controls through Play, and the -autoshot mode by
 * launching Player.dll as a separate dotnet process and reading the capture file it writes. The
 * speed check measures days passed against frames run at the fastest speed, then pauses with space
 * and confirms the day no longer moves.
 */
using System.Diagnostics;
using Xunit;

namespace TheGreatGame.Tests;

[Collection("Engine")]
public class StartTests
{
    [Fact]
    public void TheGameStartsInTheLastTown()
    {
        var play = new Play();
        string screen = play.Do("screen");

        Assert.Equal("Тихая Долина", Play.Game.Player.Name);
        Assert.Contains("▾Тихая Долина", screen);
        Assert.Contains("Весна, день 1, год 1", screen);
        foreach (var tab in new[] { "Обзор", "Законы", "Рынок", "Хозяйство", "Стройка", "Люди", "Войско", "Регион" })
            Assert.Contains($"[{tab}]", screen);
        Assert.Contains("[Летопись] {selected}", screen);
    }

    [Fact]
    public void SpeedButtonsRunDaysAndSpacePauses()
    {
        var play = new Play();
        // At the fastest speed, 150 frames must carry the world at least three days past the
        // start.
        string screen = play.Do("press ▶▶▶▶", "frames 150 0.5");
        int day = Play.Game.World.Day;

        Assert.True(day >= 3);
        Assert.Contains("[▶▶▶▶] {selected}", screen);
        Assert.DoesNotContain("Весна, день 1, год 1", screen);

        // Space pauses: the speed index drops to 0 and sixty more frames leave the day unchanged.
        play.Do("key space", "frames 60 0.5");
        Assert.Equal(0, Play.Game.SpeedIndex);
        Assert.Equal(day, Play.Game.World.Day);
    }

    [Fact]
    public void AutoshotRunsTheStewardWritesTheCaptureAndQuits()
    {
        // A unique temp file per run keeps parallel or leftover captures apart.
        string shot = Path.Combine(Path.GetTempPath(), $"tgg-{Guid.NewGuid():N}.txt");
        var player = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" -autoshot \"{shot}\" -days 3")
            { RedirectStandardInput = true, RedirectStandardError = true });
        var log = player!.StandardError.ReadToEndAsync();                // standard input is left open: autoshot reads none

        // Waits at most 120 seconds; asked for 3 days from day 1, the capture must show day 4.
        Assert.True(player.WaitForExit(120_000));
        Assert.Contains("[Perf] player", log.Result);
        Assert.Contains("Весна, день 4, год 1", File.ReadAllText(shot));
        File.Delete(shot);
    }
}
