using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// Workplaces, construction and upkeep.
///
/// Wages and taxes: each worker is paid the full wage less the payroll tax from the settlement's treasury
/// (or, on a site with an owner, from the owner's savings); a worker who cannot be paid counts the day unpaid.
/// If there are not enough resources, the workplace produces a fraction. Building upkeep is charged from the
/// treasury every day, as far as the treasury reaches.
/// </summary>
public static class Production
{
    /// <summary>The tools one shift wears.</summary>
    public const float ToolWear = 0.02f;

    /// <summary>How much the daily output grows where the stock of tools covers the crew;
    /// an undercovered crew gets the part of the growth its tools are good for.</summary>
    public const float ToolBonus = 0.25f;

    /// <summary>Takes the tools the shifts wear, above the reserve, and answers with the day's
    /// bonus (1 .. 1 + ToolBonus): the part of the wear the stock covers.</summary>
    public static float UseTools(Stockpile stock, float reserve, float shifts)
    {
        // Rated on the actual shifts, so a crew held back by its inputs wears fewer tools. E.g. 10
        // shifts wear 0.2; with 0.1 above the reserve, 0.1 is taken and the bonus is 1 + 0.25 *
        // 0.5 = 1.125.
        float worn = shifts * ToolWear;
        // No shifts take no tools and keep the division below off zero.
        if (worn <= 0f)
            return 1f;

        float taken = stock.Take(Resource.Tools, Math.Min(worn, Math.Max(0f, stock[Resource.Tools] - reserve)));
        return 1f + ToolBonus * taken / worn;
    }

    public static void Run(World world)
    {
        foreach (Settlement s in world.Settlements)
        {
            // Extraction runs first, so its output is in stock before the other workplaces draw on
            // their inputs.
            foreach (Workplace w in s.Workplaces)
            {
                if (w.Def.IsExtraction)
                    Work(world, s, w);
            }
            foreach (Workplace w in s.Workplaces)
            {
                if (!w.Def.IsExtraction)
                    Work(world, s, w);
            }

            // Only a workplace that is not idle and has no workers counts up; any other resets to
            // zero.
            foreach (Workplace w in s.Workplaces)
                w.DaysEmpty = !w.Idle && w.Workers.Count == 0 ? w.DaysEmpty + 1 : 0;

            // Walked from the end, so taking the current site out of the list cannot skip another.
            for (int i = s.Sites.Count - 1; i >= 0; i--)
            {
                ConstructionSite site = s.Sites[i];
                site.DaysWithoutBuilders = site.Ready && site.Workers.Count == 0 ? site.DaysWithoutBuilders + 1 : 0;
                // Labor is counted whether or not the builders get paid.
                site.LaborDone += site.Workers.Count;

                if (site.Owner != null)
                    PayFromPurse(s, site.Owner, site);
                else
                    PayWages(s, site);

                if (site.IsComplete)
                    world.CompleteConstruction(s, site);
            }

            // The retinue is paid after workplaces and sites, from whatever the treasury has left.
            PayWages(s, s.Retinue);

            // A negative treasury pays nothing; what goes unpaid is not carried over.
            float upkeep = Math.Min(s.DailyUpkeep, Math.Max(0f, s.Treasury));
            s.Treasury -= upkeep;
            s.Counters.Upkeep += upkeep;
            world.Money.Upkeep += upkeep;
        }
    }

    private static void Work(World world, Settlement s, Workplace w)
    {
        if (w.Lease != null)
        {
            Enterprise.Work(world, s, w);
            return;
        }

        WorkplaceDef def = w.Def;

        if (def.CoinsPerWorker > 0f)
        {
            Mint(world, s, w);
            return;
        }

        // Shifts may be fractional. E.g. 4 workers, 2 per worker needed, 5 above the reserve: 2.5
        // shifts.
        float shifts = w.Workers.Count;
        foreach (ResourceAmount input in def.InputsPerWorker)
        {
            float available = Math.Max(0f, s.Stock[input.Resource] - s.Policy.Reserve(input.Resource));
            shifts = Math.Min(shifts, available / input.Amount);
        }

        // The 0.01 allowance keeps float rounding from flagging a shortage.
        w.ShortOfInputs = def.InputsPerWorker.Length > 0 && shifts < w.Workers.Count - 0.01f;

        foreach (ResourceAmount input in def.InputsPerWorker)
            s.Stock.Take(input.Resource, shifts * input.Amount);

        float richness = def.IsExtraction ? s.Land.Richness(def.Output) : 1f;
        float tooled = UseTools(s.Stock, s.Policy.Reserve(Resource.Tools), shifts);
        w.ProducedToday = shifts * def.OutputPerWorker * richness * tooled;

        s.Stock.Add(def.Output, w.ProducedToday);
        // Each worker draws the full wage even when the workplace ran only part of its shifts.
        PayWages(s, w);
    }

    private static void Mint(World world, Settlement s, Workplace w)
    {
        float shifts = w.Workers.Count;
        foreach (ResourceAmount input in w.Def.InputsPerWorker)
            shifts = Math.Min(shifts, Math.Max(0f, s.Stock[input.Resource] - s.Policy.Reserve(input.Resource)) / input.Amount);

        foreach (ResourceAmount input in w.Def.InputsPerWorker)
            s.Stock.Take(input.Resource, shifts * input.Amount);

        float coins = shifts * w.Def.CoinsPerWorker;
        w.ProducedToday = 0f;

        // The coins go in before the wages, so the mint's own pay can come from them.
        s.Treasury += coins;
        s.Counters.Minted += coins;
        world.Money.Minted += coins;

        PayWages(s, w);
    }

    private static void PayFromPurse(Settlement s, Household owner, IEmployer employer)
    {
        float gross = employer.Wage;
        float tax = gross * s.Policy.TaxRate;

        foreach (Person worker in employer.Workers)
        {
            // The owner pays the gross; the tax goes to the treasury. E.g. wage 10, rate 0.2:
            // savings -10, treasury +2, worker +8.
            if (owner.Savings < gross)
            {
                worker.UnpaidDays++;
                continue;
            }

            owner.Savings -= gross;
            s.Treasury += tax;
            s.Counters.TaxesCollected += tax;

            worker.Household.Savings += gross - tax;
            worker.Household.IncomeToday += gross - tax;
            worker.UnpaidDays = 0;
        }
    }

    private static void PayWages(Settlement s, IEmployer employer)
    {
        float gross = employer.Wage;
        float tax = gross * s.Policy.TaxRate;

        foreach (Person worker in employer.Workers)
        {
            // The treasury must hold the full gross, though only the net leaves it: wage 10, rate
            // 0.2 takes 8.
            if (s.Treasury < gross)
            {
                worker.UnpaidDays++;
                continue;
            }

            s.Treasury -= gross - tax;
            worker.Household.Savings += gross - tax;
            worker.Household.IncomeToday += gross - tax;
            worker.UnpaidDays = 0;

            s.Counters.WagesPaid += gross;
            s.Counters.TaxesCollected += tax;
        }
    }
}
