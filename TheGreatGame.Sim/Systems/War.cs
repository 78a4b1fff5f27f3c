namespace TheGreatGame.Sim.Systems;

/// <summary>A raid under way between an aggressor and a victim, with the day of its
/// last battle.</summary>
public sealed class War
{
    /// <summary>
    /// The sides never change; only LastBattleDay moves.
    /// </summary>
    public readonly Settlement Aggressor;
    public readonly Settlement Victim;
    public int LastBattleDay;

    public War(Settlement aggressor, Settlement victim, int day)
    {
        Aggressor = aggressor;
        Victim = victim;
        // A new war counts its day of declaration as its last battle.
        LastBattleDay = day;
    }
}

/// <summary>One battle: the sides, the winner, the numbers on each side, their killed,
/// wounded and fled, and the loot.</summary>
public sealed class BattleReport
{
    public int Day;
    public Settlement Attacker;
    public Settlement Defender;
    public bool AttackerWon;
    public int AttackerCount;
    public int DefenderCount;
    public int AttackerKilled;
    public int DefenderKilled;
    public int AttackerWounded;
    public int DefenderWounded;
    public int AttackerFled;
    public int DefenderFled;
    /// <summary>
    /// Coins and goods are counted apart.
    /// </summary>
    public float LootCoins;
    public float LootGoods;
}
