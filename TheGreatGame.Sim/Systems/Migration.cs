/*
 * Moves households into, between and out of settlements. Run applies four steps in a fixed order:
 * new wanderers are spawned from a fractional budget, camp dwellers take free houses, settled
 * households may leave, and wanderers settle or give up. Departures and wanderers both call
 * BestDestination, which ranks settlements by Attractiveness plus random rumour noise. MoveIn and
 * MoveOut keep the household's house, its settlement and the settlement's household list in step;
 * MoveOut also ends jobs, levy service, leases and estates.
 */
using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Systems;

/// <summary>Households drift toward better settlements and away from bad ones.</summary>
public static class Migration
{
    private const float UnhappyThreshold = 0.4f;
    private const float MaxUnhappyLeaveChance = 0.08f;
    private const int JoblessGraceDays = 7;
    private const float JoblessLeaveChance = 0.06f;
    private const float LookAroundChance = 0.01f;
    private const float MoveThreshold = 0.15f;
    private const float WandererSearchChance = 0.35f;
    private const float MinAttractiveness = 0.45f;
    private const float RumourNoise = 0.05f;
    /// <summary>A fresh arrival does not pack up again on his first bad day.</summary>
    private const float FreshStartSatisfaction = 0.55f;

    public static void Run(World world)
    {
        SpawnWanderers(world);
        MoveOutOfCamp(world);
        Departures(world);
        Wanderers(world);
    }

    /// <summary>How attractive a settlement looks to a household, in money and work.</summary>
    public static float Attractiveness(Settlement s, Household h)
    {
        House? free = s.BestFreeHouse();
        float comfort;
        if (free != null)
        {
            comfort = free.Def.Comfort;
        }
        else if (s.CampResidents < s.CampCapacity)
        {
            comfort = Catalog.CampComfort; // a place in the camp offers little comfort
        }
        else
        {
            // -1 means there is no room at all, neither a house nor a camp place, and
            // BestDestination skips any negative score.
            return -1f;
        }

        int adults = Math.Max(1, h.Workers);
        List<float> offers = TopOffers(s, adults);
        float expected = 0f;
        foreach (float o in offers)
        {
            expected += o * (1f - s.Policy.TaxRate);
        }
        // This is the share of adults who would find work. For example, 3 adults and 2 open offers
        // give about 0.67, which also scales the income term below.
        float openShare = (float)offers.Count / adults;

        // Necessities, valued at this settlement's price.
        float livingCost = Math.Max(0.01f, h.FoodNeed * s.StaplePrice);
        float income = Wellbeing.IncomeScore(expected, livingCost);
        float food = s.FoodSecurity;
        float mood = s.Households.Count > 0 ? s.AverageSatisfaction : 0.5f;

        return 0.3f * income * openShare
               + 0.15f * openShare
               + 0.2f * comfort
               + 0.15f * food
               + 0.2f * mood
               - 0.15f * (1f - s.Safety)
               - Taxes.Pain(s, h);
    }

    private static List<float> TopOffers(Settlement s, int count)
    {
        var offers = new List<float>();
        foreach (IEmployer e in s.Employers)
        {
            // Each employer adds at most `count` offers, so one large employer cannot fill the
            // list beyond what the household needs. The list is then sorted highest first and
            // trimmed to the best `count` wages.
            for (int i = 0; i < Math.Min(e.Vacancies, count); i++)
            {
                offers.Add(e.Wage);
            }
        }
        offers.Sort((a, b) => b.CompareTo(a));
        if (offers.Count > count)
        {
            offers.RemoveRange(count, offers.Count - count);
        }
        return offers;
    }

    private static void SpawnWanderers(World world)
    {
        // A fractional daily rate builds up across calls. At 0.3 per call the budget runs 0.3,
        // 0.6, 0.9, 1.2, so one household arrives on the fourth call and 0.2 carries over.
        world.ArrivalBudget += world.Config.WandererArrivalsPerDay;
        while (world.ArrivalBudget >= 1f)
        {
            world.ArrivalBudget -= 1f;
            Household h = world.CreateRandomHousehold();
            world.Wanderers.Add(h);
            // The settlers come with what they brought, which enters the region's money.
            world.Money.Immigrants += h.Savings;
        }
    }

    private static void MoveOutOfCamp(World world)
    {
        foreach (Settlement s in world.Settlements)
        {
            foreach (Household h in s.Households)
            {
                if (h.Home != null)
                {
                    continue;
                }
                House? house = s.BestFreeHouse();
                if (house == null)
                {
                    // Once no free house is left, none will appear during this loop, so the
                    // remaining camp dwellers stay where they are.
                    break;
                }
                house.Residents.Add(h);
                h.Home = house;
            }
        }
    }

    private static void Departures(World world)
    {
        // Moves are only recorded here and applied after the scan, because MoveOut and MoveIn
        // change the Households lists being iterated.
        var leaving = new List<(Household, Settlement?, bool)>();
        foreach (Settlement s in world.Settlements)
        {
            foreach (Household h in s.Households)
            {
                float chance = 0f;
                if (h.Satisfaction < UnhappyThreshold)
                {
                    // The chance grows linearly below the threshold. At satisfaction 0.2 it is
                    // 0.08 × 0.2 / 0.4 = 0.04, and a household jobless for more than 7 days adds
                    // 0.06, giving 0.10.
                    chance += MaxUnhappyLeaveChance * (UnhappyThreshold - h.Satisfaction) / UnhappyThreshold;
                }
                if (h.DaysJobless > JoblessGraceDays)
                {
                    chance += JoblessLeaveChance;
                }
                bool forced = world.Rng.Chance(chance);
                // A household that is not forced out still looks around with a 1% chance.
                if (!forced && !world.Rng.Chance(LookAroundChance))
                {
                    continue;
                }
                Settlement? best = BestDestination(world, h, s, out float bestScore);
                // Moving must beat current satisfaction by MoveThreshold. Here the destination's
                // score is compared directly with the household's satisfaction.
                if (best != null && bestScore > h.Satisfaction + MoveThreshold)
                {
                    leaving.Add((h, best, forced));
                }
                else if (forced)
                {
                    // Nowhere better to go: they leave and take to the road.
                    leaving.Add((h, null, true));
                }
            }
        }
        foreach ((Household h, Settlement? dest, bool forced) in leaving)
        {
            // Free housing is checked again when the move is applied, since earlier moves may have
            // filled the destination. A household that is not forced and finds the destination
            // full stays put. A forced household in the same case takes to the road.
            if (dest != null && dest.FreeHousing > 0)
            {
                MoveOut(h);
                MoveIn(h, dest);
            }
            else if (forced)
            {
                MoveOut(h);
                h.DaysWandering = 0;
                world.Wanderers.Add(h);
            }
        }
    }

    private static void Wanderers(World world)
    {
        // The loop runs backwards because RemoveAt shifts later entries down.
        for (int i = world.Wanderers.Count - 1; i >= 0; i--)
        {
            Household h = world.Wanderers[i];
            h.DaysWandering++;
            if (h.DaysWandering > world.Config.WandererPatienceDays)
            {
                world.Wanderers.RemoveAt(i);
                world.LeftRegion++;
                // They leave for the region beyond, with what they carried out.
                world.Money.Emigrants += h.Savings;
                continue;
            }
            if (!world.Rng.Chance(WandererSearchChance))
            {
                continue;
            }
            Settlement? best = BestDestination(world, h, null, out float score);
            if (best != null && score >= MinAttractiveness)
            {
                world.Wanderers.RemoveAt(i);
                MoveIn(h, best);
            }
        }
    }

    private static Settlement? BestDestination(World world, Household h, Settlement? exclude, out float bestScore)
    {
        Settlement? best = null;
        bestScore = float.MinValue;
        foreach (Settlement s in world.Settlements)
        {
            if (ReferenceEquals(s, exclude))
            {
                continue;
            }
            float score = Attractiveness(s, h);
            if (score < 0f)
            {
                continue;
            }
            // Noise is added only after the negative check, so a settlement with no room can never
            // win by noise.
            score += world.Rng.Noise(RumourNoise);
            if (score > bestScore)
            {
                best = s;
                bestScore = score;
            }
        }
        return best;
    }

    public static void MoveIn(Household h, Settlement s)
    {
        House? house = s.BestFreeHouse();
        if (house != null)
        {
            house.Residents.Add(h);
        }
        h.Home = house; // null: they take to the camp outside the walls
        h.Settlement = s;
        h.DaysJobless = 0;
        h.DaysWandering = 0;
        // This starting value is above UnhappyThreshold, so the unhappiness part of the leave
        // chance begins at zero.
        h.Satisfaction = FreshStartSatisfaction;
        s.Households.Add(h);
        s.Counters.Arrived++;
    }

    public static void MoveOut(Household h)
    {
        Settlement? s = h.Settlement;
        foreach (Person p in h.Members)
        {
            LaborMarket.Quit(p);
            if (p.Duty == Duty.Levy)
            {
                Military.Release(s!, p);
            }
        }
        // Their leases end and their estates are forfeited when they leave.
        for (int i = h.Businesses.Count - 1; i >= 0; i--)
        {
            Enterprise.EndLease(s!, h.Businesses[i]);
        }
        Estates.Forfeit(s!, h);
        h.Home?.Residents.Remove(h);
        h.Home = null;
        h.Settlement = null;
        s!.Households.Remove(h);
        s.Counters.Left++;
    }
}
