using System;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// The lord's daily take: the profit tax on the profit of a house's leases, the land tax
/// on every held plot, and once a month the wealth tax on what the house keeps. Each tax
/// is taken from the house's savings into the treasury and booked to the settlement's
/// counters.
/// </summary>
public static class Taxes
{
    /// <summary>Savings are opened to the wealth tax once a month.</summary>
    public const int AssessmentDays = 30;

    /// <summary>How fast a house's earnings are remembered.</summary>
    private const float IncomeSmoothing = 0.1f;

    public static void Run(World world)
    {
        // Day 0 counts as an assessment day, as do days 30, 60 and so on.
        bool assessDay = world.Day % AssessmentDays == 0;

        foreach (Settlement settlement in world.Settlements)
        {
            foreach (Household h in settlement.Households)
            {
                // This runs even for a house with no leases, so that its remembered income fades.
                TaxProfit(settlement, h);

                if (h.Plots > 0)
                    Collect(settlement, h, h.Plots * settlement.Policy.LandTax, ref settlement.Counters.LandTax);

                // A month's share of the yearly rate.
                if (assessDay)
                    Collect(settlement, h, WealthTax(settlement, h.Savings) * AssessmentDays / 360f,
                        ref settlement.Counters.WealthTax);
            }
        }
    }

    /// <summary>Yesterday's profit of the house's leases, taxed and remembered as smoothed
    /// business income. A house without leases lets its remembered income fade.</summary>
    private static void TaxProfit(Settlement s, Household h)
    {
        if (h.Businesses.Count == 0)
        {
            // Each idle day keeps 90%: 100 becomes 90, then 81.
            h.BusinessIncome *= (1f - IncomeSmoothing);
            return;
        }

        float profit = 0f;
        foreach (Workplace business in h.Businesses)
            profit += business.Lease!.ProfitYesterday;

        // This is a moving average. Remembered 50 and a profit of 150 give 60.
        h.BusinessIncome += (profit - h.BusinessIncome) * IncomeSmoothing;

        // A loss still pulls the remembered income down, but it is neither taxed nor added to
        // today's income.
        if (profit <= 0f)
            return;

        float tax = s.Policy.ProfitTax.Tax(profit);
        Collect(s, h, tax, ref s.Counters.ProfitTax);
        h.IncomeToday += profit - tax;
    }

    /// <summary>Takes the tax from the house's savings into the treasury and books it.</summary>
    private static void Collect(Settlement s, Household h, float tax, ref float counter)
    {
        // Savings are not checked here and can fall below zero.
        if (tax <= 0f)
            return;

        h.Savings -= tax;
        s.Treasury += tax;
        counter += tax;
    }

    /// <summary>
    /// Only savings above the floor are taxed. With savings 1500, a floor of 500 and a rate of
    /// 0.02, the tax is 20 a year.
    /// </summary>
    public static float WealthTax(Settlement s, float savings)
        => Math.Max(0f, savings - s.Policy.WealthTaxFloor) * s.Policy.WealthTaxRate;

    /// <summary>A house's daily tax burden: the profit tax on its remembered business income,
    /// a day's share of the wealth tax, the luxury tax on its luxury budget and the land tax.</summary>
    public static float Burden(Settlement s, Household h)
    {
        var policy = s.Policy;
        float luxury = Needs.LuxuryBudget(h);
        // The luxury budget includes the tax. A budget of 110 at a rate of 0.1 carries 10 of tax.
        return policy.ProfitTax.Tax(Math.Max(0f, h.BusinessIncome))
             + WealthTax(s, h.Savings) / 360f
             + luxury * policy.LuxuryTax / (1f + policy.LuxuryTax)
             + h.Plots * policy.LandTax;
    }

    /// <summary>The pain the tax burden gives the house, measured against its savings and
    /// earnings and capped at 0.3; a house holding plots feels less of it.</summary>
    public static float Pain(Settlement s, Household h)
    {
        // The added 2 keeps capacity above zero. Savings of 1000 add only 1.
        float capacity = h.Savings * 0.001f + Math.Max(0f, h.BusinessIncome) + 2f;
        float burden = Math.Min(0.3f, Burden(s, h) / capacity * 0.3f);
        // A plot holder feels 30% of the pain.
        return h.Plots > 0 ? burden * 0.3f : burden;
    }
}
