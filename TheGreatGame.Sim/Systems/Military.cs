using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems;

/// <summary>The standing levy, the retinue, and safety.</summary>
public static class Military
{
    /// <summary>Levy service lasts this many days.</summary>
    public const int LevyTermDays = 30;

    /// <summary>Skill grown per day by the retinue, up to its cap.</summary>
    public const float RetinueTraining = 0.05f;
    public const float RetinueSkillCap = 8f;

    /// <summary>Skill grown per day by a serving levy, up to a lower cap than the retinue's.</summary>
    public const float LevyTraining = 0.02f;
    public const float LevySkillCap = 4f;

    /// <summary>Untrained erosion, per day.</summary>
    public const float SkillDecay = 0.002f;

    /// <summary>Safety recovers over months, not days.</summary>
    public const float SafetyRecoveryDays = 90f;

    public static void Run(World world)
    {
        foreach (Settlement s in world.Settlements)
        {
            // Safety rises by 1/90 per day, so a full recovery from zero takes 90 days.
            s.Safety = Math.Min(1f, s.Safety + 1f / SafetyRecoveryDays);
            // This order lets a levy train on its final day and refills released places the same
            // day. Equipping runs last, so new levies and gear returned by dismissed men are
            // issued at once.
            HealAndTrain(s);
            ServeTerms(s);
            FillLevy(world, s);
            TrimRetinue(s);
            Equip(s);
        }
    }

    /// <summary>Hands arms and armour from the settlement's stock to the retinue and the levy.</summary>
    public static void Equip(Settlement s)
    {
        // The retinue is served before the levy, so it is armed first when stock runs short.
        foreach (Person p in s.Retinue.Workers)
        {
            Issue(s, p);
        }
        foreach (Person p in s.Levy)
        {
            Issue(s, p);
        }
    }

    private static void Issue(Settlement s, Person p)
    {
        // Each person holds at most one weapon and one armour, and only a whole unit in stock is
        // issued.
        if (!p.Armed && s.Stock[Resource.Weapons] >= 1f)
        {
            s.Stock.Take(Resource.Weapons, 1f);
            p.Armed = true;
        }
        if (!p.Armored && s.Stock[Resource.Armor] >= 1f)
        {
            s.Stock.Take(Resource.Armor, 1f);
            p.Armored = true;
        }
    }

    /// <summary>Arms and armour issued to the guard of a settlement, for the display.</summary>
    public static int ArmsInService(Settlement s, bool armor)
    {
        int n = 0;
        foreach (Person p in s.Retinue.Workers)
        {
            if (armor ? p.Armored : p.Armed)
            {
                n++;
            }
        }
        foreach (Person p in s.Levy)
        {
            if (armor ? p.Armored : p.Armed)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>How many levies the policy calls up.</summary>
    public static int RequiredLevy(Settlement s) => (int)(s.Population * s.Policy.LevyRate);

    /// <summary>Who in the host is fit to fight right now.</summary>
    public static List<Person> Army(Settlement s)
    {
        var all = new List<Person>(s.Retinue.Workers);
        foreach (Person p in s.Levy)
        {
            all.Add(p);
        }
        var ready = new List<Person>();
        foreach (Person p in all)
        {
            // The wounded count toward neither the army nor its strength until healed.
            if (p.WoundedDays == 0)
            {
                ready.Add(p);
            }
        }
        return ready;
    }

    /// <summary>What the host amounts to: prowess plus skill of everyone fit to fight.</summary>
    public static float Strength(Settlement s)
    {
        float sum = 0f;
        foreach (Person p in Army(s))
        {
            sum += p.Traits.Prowess + p.Skill;
        }
        return sum;
    }

    private static void HealAndTrain(Settlement s)
    {
        foreach (Household h in s.Households)
        {
            foreach (Person p in h.Members)
            {
                if (p.WoundedDays > 0)
                {
                    p.WoundedDays--;
                }
                if (ReferenceEquals(p.Employer, s.Retinue))
                {
                    p.Skill = Math.Min(RetinueSkillCap, p.Skill + RetinueTraining);
                }
                else if (p.Duty == Duty.Levy)
                {
                    // A levy already above the cap keeps their skill, for example someone who left
                    // the retinue at 8.
                    p.Skill = Math.Max(p.Skill, Math.Min(LevySkillCap, p.Skill + LevyTraining));
                }
                else
                {
                    // Everyone else loses 0.002 a day, never going below zero.
                    p.Skill = Math.Max(0f, p.Skill - SkillDecay);
                }
            }
        }
    }

    private static void ServeTerms(Settlement s)
    {
        // Walks backwards because Release removes from the list.
        for (int i = s.Levy.Count - 1; i >= 0; i--)
        {
            Person p = s.Levy[i];
            p.DutyDays++;
            if (p.DutyDays >= LevyTermDays)
            {
                Release(s, p);
            }
        }
    }

    private static void FillLevy(World world, Settlement s)
    {
        int required = RequiredLevy(s);
        // Cuts from the end, so the most recent call-ups go home first.
        while (s.Levy.Count > required)
        {
            Release(s, s.Levy[^1]);
        }
        if (s.Levy.Count >= required)
        {
            return;
        }
        var pool = new List<Person>();
        foreach (Household h in s.Households)
        {
            foreach (Person p in h.Members)
            {
                if (p.CanWork && !ReferenceEquals(p.Employer, s.Retinue))
                {
                    pool.Add(p);
                }
            }
        }
        world.Rng.Shuffle(pool);
        for (int i = 0; i < pool.Count && s.Levy.Count < required; i++)
        {
            Person p = pool[i];
            // Levy service replaces a job, so the person leaves their employer first.
            LaborMarket.Quit(p);
            p.Duty = Duty.Levy;
            p.DutyDays = 0;
            s.Levy.Add(p);
        }
    }

    private static void TrimRetinue(Settlement s)
    {
        // A negative retinue size counts as zero. Quit shrinks the list each time, so the last
        // entry is always the next to go.
        int excess = s.Retinue.Workers.Count - Math.Max(0, s.Policy.RetinueSize);
        for (int i = 0; i < excess; i++)
        {
            LaborMarket.Quit(s.Retinue.Workers[^1]);
        }
    }

    public static void Release(Settlement s, Person p)
    {
        // Arms go back to the settlement's stock.
        Retinue.TurnIn(s.Stock, p);
        s.Levy.Remove(p);
        p.Duty = Duty.None;
        p.DutyDays = 0;
    }
}
