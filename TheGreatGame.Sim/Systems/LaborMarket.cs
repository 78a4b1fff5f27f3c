using System;
using System.Collections.Generic;

namespace TheGreatGame.Sim.Systems;

/// <summary>Rule-based labour matching: everyone who can work either keeps their
/// employer or moves to the best-paying vacancy that beats their reservation wage.</summary>
public static class LaborMarket
{
    /// <summary>A worker is lured away only by a real premium over what they earn now.</summary>
    public const float SwitchPremium = 1.15f;

    /// <summary>An unemployed worker settles for this share of the reservation wage.</summary>
    public const float DesperationFactor = 0.6f;

    /// <summary>A worker quits after going this many days without being paid.</summary>
    public const int MaxUnpaidDays = 3;

    /// <summary>
    /// Settlements are matched one by one, so a worker only ever sees vacancies in their own
    /// settlement.
    /// </summary>
    public static void Run(World world)
    {
        var candidates = new List<Person>();
        foreach (Settlement s in world.Settlements)
        {
            candidates.Clear();
            foreach (Household h in s.Households)
            {
                foreach (Person p in h.Members)
                {
                    if (p.CanWork)
                    {
                        candidates.Add(p);
                    }
                }
            }
            // Shuffling keeps household order from deciding who gets first pick of scarce
            // vacancies.
            world.Rng.Shuffle(candidates);
            foreach (Person p in candidates)
            {
                Seek(s, p);
            }
        }
    }

    private static void Seek(Settlement s, Person p)
    {
        IEmployer? exhausted = null;
        // Quitting for unpaid wages drops the worker to the unemployed reservation below, and the
        // old employer is barred from rehiring them this pass.
        if (p.Employer != null && p.UnpaidDays >= MaxUnpaidDays)
        {
            exhausted = p.Employer;
            Quit(p);
        }

        // An employee on a wage of 10 needs an offer of at least 11.5 to move. An unemployed
        // worker takes 60% of the household reservation wage.
        float reservation = p.Employer != null
            ? p.Employer.Wage * SwitchPremium
            : ReservationWage(s, p.Household) * DesperationFactor;

        IEmployer? best = BestOffer(s, reservation, p.Employer, exhausted);
        if (best == null)
        {
            return;
        }

        // Quit comes before Hire so the worker is never on two payrolls, and retinue gear is
        // returned.
        Quit(p);
        Hire(p, best);
    }

    /// <summary>What each working member must earn, after tax, to feed the household at this
    /// settlement's staple price.</summary>
    public static float ReservationWage(Settlement s, Household h)
    {
        // A household with no workers is priced as if it had one, so there is no division by zero.
        int adults = Math.Max(1, h.Workers);
        // Food need 3 at price 2, with 2 workers and 25% tax, gives 3 * 2 / 2 / 0.75 = 4. Tax of
        // 99% or more is held at a 0.01 divisor.
        return h.FoodNeed * s.StaplePrice
            / adults / Math.Max(0.01f, 1f - s.Policy.TaxRate);
    }

    private static IEmployer? BestOffer(Settlement s, float minWage, IEmployer? current, IEmployer? exclude)
    {
        IEmployer? best = null;
        foreach (IEmployer e in s.Employers)
        {
            if (ReferenceEquals(e, current) || ReferenceEquals(e, exclude) || e.Vacancies <= 0 || e.Wage < minWage)
            {
                continue;
            }
            // On equal wages the employer listed first wins.
            if (best == null || e.Wage > best.Wage)
            {
                best = e;
            }
        }
        return best;
    }

    public static void Hire(Person p, IEmployer employer)
    {
        employer.Workers.Add(p);
        p.Employer = employer;
        p.UnpaidDays = 0;
    }

    public static void Quit(Person p)
    {
        // Callers may quit anyone; for someone without an employer this does nothing.
        if (p.Employer == null)
        {
            return;
        }
        // Field gear goes back to the retinue's armoury when a warrior leaves.
        if (p.Employer is Retinue retinue && p.Duty != Duty.Levy)
        {
            Retinue.TurnIn(retinue.Armory, p);
        }
        p.Employer.Workers.Remove(p);
        p.Employer = null;
        p.UnpaidDays = 0;
    }
}
