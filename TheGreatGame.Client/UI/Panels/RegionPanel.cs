/*
 * Builds the region screen once and refills it from the shared World on each Refresh. Build
 * creates the summary label and three Table instances for settlements, caravans and wars. Each
 * table gets headers, widths, an identity function, an empty callback, a row-update callback and
 * text for when it has no rows. Refresh rewrites the summary and passes the current collections to
 * each table's Sync, keeping only wars with a recent battle. Refresh relies on the fields that
 * Build assigns.
 */
using System.Linq;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine.UIElements;
using static TheGreatGame.Client.UI.UiKit;

namespace TheGreatGame.Client.UI.Panels;

/// <summary>
/// Region overview: the settlements, the caravans on the road and the recent wars.
/// <see cref="Panel.Town"/> is the player's own town and is highlighted in the list.
/// </summary>
public sealed class RegionPanel : Panel
{
    Label _summary;
    Table<Settlement> _towns;
    Table<Caravan> _caravans;
    Table<War> _wars;

    public override string Title => "Регион";

    protected override void Build()
    {
        Root.Add(Text("Регион", "panel-title"));

        _summary = Text("", "muted");
        Root.Add(_summary);

        Root.Add(Card("Поселения", out var towns));
        // Eleven headers and eleven widths; UpdateTown fills Labels 0 to 10 in this same order, so
        // adding a column means changing all three.
        _towns = new Table<Settlement>(
            new[] { "Город", "Правит", "Эпоха", "Жителей", "Сытость", "Настроение", "Сила", "Казна", "Зерно", "Хлеб", "Железо" },
            new[] { 170f, 150f, 120f, 90f, 90f, 110f, 80f, 100f, 80f, 80f, 80f },
            s => s,
            (c, s) => { },
            UpdateTown,
            "Пусто");
        towns.Add(_towns.Root);

        var row = Box("columns");
        var left = Box("column");
        var right = Box("column");
        row.Add(left);
        row.Add(right);
        Root.Add(row);

        left.Add(Card("Караваны в пути", out var roads));
        _caravans = new Table<Caravan>(
            new[] { "Откуда", "Куда", "Груз", "Дней" },
            new[] { 150f, 150f, 170f, 70f },
            c => c,
            (c, x) => { },
            (c, x) =>
            {
                c.Labels[0].text = x.From.Name;
                c.Labels[1].text = x.To.Name;
                // Cargo reads as the lowercased resource name followed by the amount formatted by
                // Num.
                c.Labels[2].text = $"{ResourceInfo.DisplayName(x.Resource).ToLowerInvariant()} {Num(x.Amount)}";
                c.Labels[3].text = x.DaysLeft.ToString();
            },
            "Дороги пусты");
        roads.Add(_caravans.Root);

        right.Add(Card("Вражда", out var wars));
        _wars = new Table<War>(
            new[] { "Напал", "На кого", "Последний бой" },
            new[] { 170f, 170f, 160f },
            w => w,
            (c, w) => { },
            (c, w) =>
            {
                c.Labels[0].text = w.Aggressor.Name;
                c.Labels[1].text = w.Victim.Name;
                // Elapsed days since the last battle: on day 40, a war last fought on day 35 shows
                // 5.
                c.Labels[2].text = $"{World.Day - w.LastBattleDay} дн. назад";
            },
            "Мир");
        wars.Add(_wars.Root);
    }

    void UpdateTown(Table<Settlement>.Cells c, Settlement s)
    {
        // The mine class is set or cleared on every update, so only the player's own town keeps
        // it.
        c.Row.EnableInClassList("mine", s == Town);
        c.Labels[0].text = s.Name;
        // A lord that is not a LordBot yields null here, which concatenates as empty text and
        // leaves only " лорд".
        c.Labels[1].text = s == Town ? "вы" : (s.Lord as LordBot)?.Style + " лорд";
        c.Labels[2].text = Epochs.Name(s.Epoch);
        c.Labels[3].text = s.Population.ToString();
        c.Labels[4].text = Pct(s.FoodSecurity);
        // Food security under 0.75 flags the cell: 0.74 is marked bad and 0.75 is not.
        c.Labels[4].EnableInClassList("bad", s.FoodSecurity < 0.75f);
        c.Labels[5].text = Pct(s.AverageSatisfaction);
        c.Labels[6].text = Num(Military.Strength(s));
        c.Labels[7].text = Coins(s.Treasury);
        c.Labels[8].text = s.Market.Price(Resource.Grain).ToString("0.0", Ru);
        c.Labels[9].text = s.Market.Price(Resource.Bread).ToString("0.0", Ru);
        c.Labels[10].text = s.Market.Price(Resource.Iron).ToString("0.0", Ru);
    }

    public override void Refresh()
    {
        _summary.text = $"Жителей в регионе {World.Population} · семей в дороге {World.Wanderers.Count} · " +
                        $"ушли из региона {World.LeftRegion} · " +
                        $"денег в обращении {Coins(World.MoneySupply())} · кошелёк внешних купцов {Coins(World.Merchants.Purse)}";

        _towns.Sync(World.Settlements);
        _caravans.Sync(World.Caravans);
        // The age check is inclusive, so a war whose last battle was exactly GrudgeDays ago still
        // appears and drops out one day later.
        _wars.Sync(World.Wars.Where(w => World.Day - w.LastBattleDay <= Warfare.GrudgeDays));
    }
}
