/*
 * Models a shared merchant house. Each resource has a base price and a pressure value that moves
 * its trade prices. Exports push pressure up and lower the price, imports push it down and raise
 * it. Tick decays pressure toward zero each day and refills the purse up to a cap. Import and
 * export prices are fixed multiples of the current price.
 */
using System;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Economy
{
    public sealed class Merchants
    {
        /// <summary>Давление, меняющее цену в e раз.</summary>
        public const float Depth = 2000f;

        /// <summary>Доля давления, которая рассасывается за день.</summary>
        public const float Recovery = 0.03f;

        /// <summary>Наценка торгового дома при покупке и скидка при продаже.</summary>
        public const float Spread = 0.2f;

        /// <summary>Доля цены, уходящая на перевозку.</summary>
        public const float Haulage = 0.1f;

        const float MinMultiplier = 0.2f;
        const float MaxMultiplier = 3f;

        /// <summary>Ежедневный приток денег в кошель.</summary>
        public const float BaseInflow = 100f;

        /// <summary>Добавка к притоку на каждого жителя.</summary>
        public const float InflowPerPerson = 0.4f;

        /// <summary>На сколько дней притока кошель может накопить.</summary>
        public const float PurseDays = 60f;

        /// <summary>
        /// Filled from ResourceInfo when the object is constructed, and not changed afterwards.
        /// </summary>
        readonly float[] _basePrice = new float[ResourceInfo.Count];
        /// <summary>
        /// Cumulative net export volume per resource. It starts at zero, which gives the base
        /// price.
        /// </summary>
        readonly float[] _pressure  = new float[ResourceInfo.Count];
        public float GuildCash = 5000f;

        public float Purse = 5000f;

        public Merchants()
        {
            foreach (var resource in ResourceInfo.All)
                _basePrice[(int)resource] = ResourceInfo.Def(resource).BasePrice;
        }

        public float BasePrice(Resource resource) => _basePrice[(int)resource];

        /// <summary>
        /// The multiplier is exp(−pressure/2000), clamped to the range [0.2, 3]. Example: a
        /// pressure of 2000 gives about 0.368, so a base price of 2 becomes about 0.74. The 0.2
        /// floor is reached at a pressure of about 3219, and the 3 cap at a pressure of about
        /// −2197.
        /// </summary>
        public float Price(Resource resource)
        {
            float multiplier = (float)Math.Exp(-_pressure[(int)resource] / Depth);
            return _basePrice[(int)resource] * Math.Max(MinMultiplier, Math.Min(MaxMultiplier, multiplier));
        }

        /// <summary>
        /// Multiplies the current price by 0.8 × 0.9 = 0.72. Example: a price of 10 gives an export
        /// price of 7.2.
        /// </summary>
        public float ExportPrice(Resource resource) => Price(resource) * 0.8f * 0.9f;

        /// <summary>
        /// Multiplies the current price by 1.2 × 1.1 = 1.32. Example: a price of 10 gives an import
        /// price of 13.2.
        /// </summary>
        public float ImportPrice(Resource resource) => Price(resource) * 1.2f * 1.1f;

        public void RegisterExport(Resource resource, float amount) => _pressure[(int)resource] += amount;

        public void RegisterImport(Resource resource, float amount) => _pressure[(int)resource] -= amount;

        public static float DailyInflow(int population) => BaseInflow + InflowPerPerson * population;

        /// <summary>
        /// Multiplies each pressure by 0.97 per day. The purse gains the daily inflow but is capped
        /// at 60 days of inflow. Example: a population of 100 gives an inflow of 140 and a cap of
        /// 8400. If the purse is already above the cap, it drops to the cap.
        /// </summary>
        public void Tick(int population)
        {
            for (int i = 0; i < _pressure.Length; i++)
                _pressure[i] *= 0.97f;

            float inflow = DailyInflow(population);
            Purse = Math.Min(inflow * PurseDays, Purse + inflow);
        }
    }
}
