/*
 * Recalculates household satisfaction once a day. For each household, Run computes a target score
 * from food, employment, housing, income against living costs, and comfort, minus tax pain. It
 * then moves satisfaction 10% of the way toward that target, updates the joblessness streak and
 * rolls today's income into yesterday's. Explain breaks the same terms down into shortfalls.
 * Because it reads yesterday's income, it matches the day that Run just closed.
 */
namespace TheGreatGame.Sim.Systems;

using System;
using TheGreatGame.Sim.Content;

/// <summary>
/// Довольство дворов: сытость, работа, жильё, доход и удобства за вычетом налогового бремени.
/// </summary>
public static class Wellbeing
{
    /// <summary>С какой скоростью довольство тянется к целевому значению.</summary>
    const float Responsiveness = 0.1f;

    /// <summary>
    /// Order matters: Evaluate reads IncomeToday before the reset below. Clearing it any earlier
    /// would always score income as zero.
    /// </summary>
    public static void Run(World world)
    {
        foreach (var settlement in world.Settlements)
        foreach (var household in settlement.Households)
        {
            float target = Evaluate(settlement, household);
            // Example: satisfaction 0.5 with a target of 0.8 becomes 0.53.
            household.Satisfaction += (target - household.Satisfaction) * Responsiveness;

            // The streak grows only while the household has workers available but none employed.
            // Any employment, or having no workers at all, resets it to zero.
            household.DaysJobless     = household.AvailableWorkers > 0 && household.Employed == 0 ? household.DaysJobless + 1 : 0;
            household.IncomeYesterday = household.IncomeToday;
            household.IncomeToday     = 0f;
        }
    }

    /// <summary>Целевое довольство двора по его нынешнему положению.</summary>
    public static float Evaluate(Settlement settlement, Household household)
    {
        // The 0.01 floor prevents division by zero in IncomeScore when the food need or the staple
        // price is zero.
        float livingCost = Math.Max(0.01f, household.FoodNeed * settlement.StaplePrice);
        float income     = IncomeScore(household.IncomeToday, livingCost);
        int workers      = household.AvailableWorkers;
        // A household with no available workers counts as fully employed.
        float employment = workers > 0 ? (float)household.Employed / workers : 1f;
        float home       = household.Home != null ? household.Home.Def.Comfort : Catalog.CampComfort;
        // The weights add up to 1, so the target stays between 0 and 1 when every term does, and
        // tax pain then subtracts from it.
        return 0.3f * household.FedRatio + 0.2f * employment + 0.2f * home + 0.2f * income
             + 0.1f * household.Comfort - Taxes.Pain(settlement, household);
    }

    /// <summary>Чего двору недостаёт до полного довольства, по статьям.</summary>
    public static Shortfalls Explain(Settlement settlement, Household household)
    {
        float livingCost = Math.Max(0.01f, household.FoodNeed * settlement.StaplePrice);
        int workers      = household.AvailableWorkers;
        float employment = workers > 0 ? (float)household.Employed / workers : 1f;
        float home       = household.Home != null ? household.Home.Def.Comfort : Catalog.CampComfort;
        return new Shortfalls
        {
            Food    = 0.3f * (1f - household.FedRatio),
            Work    = 0.2f * (1f - employment),
            Home    = 0.2f * (1f - home),
            Income  = 0.2f * (1f - IncomeScore(household.IncomeYesterday, livingCost)),
            Comfort = 0.1f * (1f - household.Comfort),
            Taxes   = Taxes.Pain(settlement, household)
        };
    }

    /// <summary>
    /// Maps income onto [0, 1]. Example: income equal to living costs gives 0.5, double gives 1,
    /// and zero gives 0.
    /// </summary>
    public static float IncomeScore(float income, float livingCost)
        => Clamp01(0.5f + (income - livingCost) / (2f * livingCost));

    internal static float Clamp01(float x)
    {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return x;
    }

    public struct Shortfalls
    {
        public float Food;
        public float Work;
        public float Home;
        public float Income;
        public float Comfort;
        public float Taxes;
    }
}
