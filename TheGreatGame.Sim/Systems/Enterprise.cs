using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems
{
    // Аренда мастерских. Пустующее место отдают в аренду самой богатой семье без своего дела,
    // если доход на рабочего выше обычного жалованья. Арендатор платит рабочим, несёт содержание
    // и отдаёт оброк натурой; долгие убытки или пустой кошелёк — и аренда кончается.
    public static class Enterprise
    {
        public const float MinCapital = 100f;     // меньше сбережений — в аренду не берут
        public const int MaxLossDays = 20;        // столько дней убытка терпит арендатор
        private const float MinWage = 3f;          // ниже жалованье не опускают
        private const float BuyoutShare = 0.7f;    // доля рыночной цены, по которой казна выкупает запасы

        public static void Run(World world)
        {
            foreach (var s in world.Settlements)
            foreach (var w in s.Workplaces)
            {
                // CloseBooks can end the lease, so Lease is checked again before setting the wage.
                if (w.Lease != null) CloseBooks(s, w);
                if (w.Lease != null) SetWage(s, w);
                else if (w.OfferedForLease) TryLease(world, s, w);
            }
        }

        // Доход на одного рабочего за вычетом оброка, торгового сбора и сырья.
        public static float MarginPerWorker(Settlement s, WorkplaceDef def, float obrokShare)
        {
            // Example: output 2, obrok 0.2, price 5, fee 0.1 gives 2·0.8·5·0.9 = 7.2, before input
            // cost is subtracted.
            return OutputPerWorker(s, def) * (1f - obrokShare) * s.Market.Price(def.Output) * (1f - s.Policy.MarketFee)
                   - InputCostPerWorker(s, def);
        }

        private static float OutputPerWorker(Settlement s, WorkplaceDef def)
        {
            return def.OutputPerWorker * (def.IsExtraction ? s.Land.Richness(def.Output) : 1f);
        }

        private static float InputCostPerWorker(Settlement s, WorkplaceDef def)
        {
            float c = 0f;
            foreach (ResourceAmount i in def.InputsPerWorker) c += i.Amount * s.Market.Price(i.Resource);
            return c;
        }

        private static void TryLease(World world, Settlement s, Workplace w)
        {
            if (w.Def.LordOnly) return;

            // Берут самого богатого из тех, у кого ещё нет своего дела.
            Household chosen = null;
            foreach (Household h in s.Households)
            {
                if (h.Businesses.Count > 0 || h.Savings < MinCapital) continue;
                // Strict comparison: among equal savings the first household in the list is kept.
                if (chosen == null || h.Savings > chosen.Savings) chosen = h;
            }
            if (chosen == null) return;

            // Leased only if the margin strictly exceeds the prevailing wage.
            if (MarginPerWorker(s, w.Def, w.OfferedObrokShare) <= s.PrevailingWage) return;

            w.Lease = new Lease(chosen, w.OfferedObrokShare, false);
            w.OfferedForLease = false;
            chosen.Businesses.Add(w);
            world.Log(s, EventKind.Economy, string.Format("{0} взял в аренду: {1} (оброк {2:0}%)",
                chosen.HeadName, w.Def.Name, w.OfferedObrokShare * 100f));
        }

        private static void CloseBooks(Settlement s, Workplace w)
        {
            Lease lease = w.Lease;
            lease.ProfitYesterday = lease.Revenue - lease.Costs;
            lease.Revenue = 0f;
            lease.Costs = 0f;
            // A break-even day counts as no loss and resets the streak.
            lease.DaysInLoss = lease.ProfitYesterday < 0 ? lease.DaysInLoss + 1 : 0;

            // The lease ends when the streak exceeds the limit, so a rented one survives 20 loss
            // days and ends on the 21st; owned leases get 60.
            int limit = lease.Owned ? 60 : MaxLossDays;
            if (lease.DaysInLoss > limit || lease.Master.Savings < 0f)
                EndLease(s, w);
        }

        // Не хватает рабочих — жалованье поднимают, пока это окупается; мест нет, а безработные есть — понемногу снижают.
        private static void SetWage(Settlement s, Workplace w)
        {
            float margin = MarginPerWorker(s, w.Def, w.Lease.ObrokShare);
            w.DaysUnderstaffed = w.Vacancies > 0 ? w.DaysUnderstaffed + 1 : 0;

            // Raised only after 3 straight understaffed days, and only if the raised wage stays
            // below the margin.
            if (w.DaysUnderstaffed >= 3 && w.Wage * 1.03f < margin)
                w.Wage *= 1.03f;
            else if (w.Vacancies == 0 && s.UnemployedCount > 0)
                w.Wage *= 0.99f;

            // Max is applied last, so when the margin is under MinWage the wage is still 3 and
            // exceeds the margin.
            w.Wage = Math.Max(MinWage, Math.Min(w.Wage, margin));
        }

        // Рабочие производят, сколько позволяет сырьё; оброк идёт в поселение натурой, остальное — арендатору.
        internal static void Work(World world, Settlement s, Workplace w)
        {
            Lease lease = w.Lease;
            Household who = lease.Master;
            WorkplaceDef def = w.Def;

            // Сырья хватает ровно столько, сколько потребят рабочие; остальные сидят.
            float capacity = w.Workers.Count;
            foreach (ResourceAmount input in def.InputsPerWorker)
                capacity = Math.Min(capacity, lease.Stock[input.Resource] / input.Amount);
            // The 0.01 tolerance keeps float rounding from flagging a shortage.
            w.ShortOfInputs = def.InputsPerWorker.Length > 0 && capacity < w.Workers.Count - 0.01f;

            foreach (ResourceAmount input in def.InputsPerWorker)
                lease.Stock.Take(input.Resource, capacity * input.Amount);
            w.ProducedToday = capacity * OutputPerWorker(s, def) * Production.UseTools(lease.Stock, 0f, capacity);

            // Оброк — натурой.
            float obrok = w.ProducedToday * lease.ObrokShare;
            s.Stock.Add(def.Output, obrok);
            s.Counters.ObrokValue += obrok * s.Market.Price(def.Output);
            lease.Stock.Add(def.Output, w.ProducedToday - obrok);

            foreach (Person p in w.Workers)
            {
                // Payment goes in list order; once savings fall below the wage, the remaining
                // workers go unpaid.
                if (who.Savings < w.Wage)
                {
                    p.UnpaidDays++;     // платить нечем
                    continue;
                }
                // Tax comes out of the wage: the master pays the full wage, the worker's household
                // gets wage minus tax.
                float tax = w.Wage * s.Policy.TaxRate;
                who.Savings -= w.Wage;
                lease.Costs += w.Wage;
                s.Treasury += tax;
                s.Counters.TaxesCollected += tax;
                p.Household.Savings += w.Wage - tax;
                p.Household.IncomeToday += w.Wage - tax;
                p.UnpaidDays = 0;
            }

            // Upkeep is taken even if savings go negative; the next CloseBooks then ends the
            // lease.
            who.Savings -= def.Upkeep;
            lease.Costs += def.Upkeep;
            world.Money.Upkeep += def.Upkeep;
        }

        // Запасы арендатора уходят поселению; казна платит за них со скидкой, насколько хватает денег.
        public static void EndLease(Settlement s, Workplace w)
        {
            Lease lease = w.Lease;
            if (lease == null) return;
            foreach (Resource rs in ResourceInfo.All)
            {
                float price = s.Market.Price(rs) * BuyoutShare;
                // A negative treasury buys nothing. Example: price 10 gives 7; a treasury of 35
                // with stock 10 buys 5 units for 35.
                float bought = Math.Min(lease.Stock[rs], Math.Max(0f, s.Treasury) / price);
                s.Treasury -= bought * price;
                lease.Master.Savings += bought * price;
                // The whole stock goes to the settlement, paid for or not.
                s.Stock.Add(rs, lease.Stock[rs]);
            }
            lease.Master.Businesses.Remove(w);
            if (lease.Owned) lease.Master.Plots--;
            w.Lease = null;
        }
    }
}
