/*
 * Works out how much a household will buy and, once a day, turns the day's purchases into its fed
 * ratio and comfort score before clearing the daily tallies. Bid spends savings by priority, each
 * tier gated by the settlement's epoch: staples up to remaining hunger, fine food from what is
 * left after reserving staples, comforts from savings minus a full day of staple food, and
 * luxuries from a share of the luxury budget. World.Step calls Run after Markets.Run, so Run reads
 * that day's buying before resetting it.
 */
using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems
{
    // Потребление. Насыщаются только готовые продукты, никогда сырьё.
    //
    // Сначала семья откладывает деньги на еду для всех, остаток идёт на удобства и роскошь.
    public static class Consumption
    {
        private const float FamineLevel = 0.7f;    // ниже — пишем в хронику
        private const int FamineNoticeDays = 15;   // и не чаще раза в полмесяца

        // Сколько семья готова купить по этой цене.
        public static float Bid(Settlement s, Household h, Resource r, float price)
        {
            float food = h.FoodNeed;
            float bellyLeft = Math.Max(0f, food - h.EatenToday);
            float purse = Math.Max(0f, h.Savings);
            float staple = s.StaplePrice;

            // Example: need 3, eaten 1, savings 10, price 4 gives min(2, 2.5) = 2.
            if (ResourceInfo.IsStaple(r)) return Math.Min(bellyLeft, purse / price);

            Need fineFood = Needs.FineFood(r);
            if (fineFood != null)
            {
                if (fineFood.Epoch > s.Epoch) return 0f;
                // Сначала откладывают на основную еду, остаток — на разницу в цене.
                float fill = price > staple ? Math.Max(0f, purse - bellyLeft * staple) / (price - staple) : purse / price;
                return Math.Min(Math.Min(food * fineFood.Amount, bellyLeft), fill);
            }

            Need comfort = Needs.Comfort(r);
            if (comfort != null && comfort.Epoch <= s.Epoch)
            {
                // Reserves a whole day's food need, not only what is still uneaten.
                float left = Math.Max(0f, purse - food * staple);          // что осталось после еды
                return Math.Min(comfort.Amount, left / price);
            }

            Need luxury = Needs.Luxury(r);
            if (luxury != null && luxury.Epoch <= s.Epoch)
            {
                float total = 0f;                                          // сумма долей доступной роскоши
                foreach (Need n in Needs.Luxuries) if (n.Epoch <= s.Epoch) total += n.Amount;
                // Example: budget 10, this luxury weighing 1 of a total 4, price 2, tax 25% gives
                // 10 × 0.25 / 2.5 = 1.
                return Needs.LuxuryBudget(h) * luxury.Amount / total / (price * (1f + s.Policy.LuxuryTax));
            }
            return 0f;
        }

        public static void Run(World world)
        {
            foreach (var s in world.Settlements)
            foreach (var h in s.Households)
            {
                float food = h.FoodNeed;
                // A household with no food need counts as fully fed.
                h.FedRatio = food > 0f ? Math.Min(1f, h.EatenToday / food) : 1f;
                h.Comfort = ComfortMet(s, h);
                h.EatenToday = 0f;
                h.LuxurySpentToday = 0f;
                Array.Clear(h.BoughtToday, 0, h.BoughtToday.Length);
            }

            foreach (var s in world.Settlements)
            {
                if (s.Households.Count > 0 && s.FoodSecurity < FamineLevel
                    && world.Day - s.LastFamineNotice >= FamineNoticeDays)
                {
                    s.LastFamineNotice = world.Day;
                    world.Log(s, EventKind.People, string.Format("Голод: люди едят {0:0}% от нужного", s.FoodSecurity * 100f));
                }
            }
        }

        // Доля удовлетворённых нужд сверх основной еды, без весов.
        public static float ComfortMet(Settlement s, Household h)
        {
            float met = 0f;
            int count = 0;
            foreach (Need c in Needs.FineFoods)
            {
                if (c.Epoch > s.Epoch) continue;
                count++;
                // The 0.0001 floor avoids dividing by zero when FoodNeed is 0.
                met += Math.Min(1f, h.BoughtToday[(int)c.Resource] / Math.Max(0.0001f, h.FoodNeed * c.Amount));
            }
            foreach (Need c in Needs.Comforts)
            {
                if (c.Epoch > s.Epoch) continue;
                count++;
                met += Math.Min(1f, h.BoughtToday[(int)c.Resource] / c.Amount);
            }
            float luxBudget = Needs.LuxuryBudget(h);
            // Luxury joins the average only when the budget exceeds 0.5.
            if (luxBudget > 0.5f) { count++; met += Math.Min(1f, h.LuxurySpentToday / luxBudget); }
            // With no unlocked needs and no luxury budget the score is 1.
            return count > 0 ? met / count : 1f;
        }
    }
}
