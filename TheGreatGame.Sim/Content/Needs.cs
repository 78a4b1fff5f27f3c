/*
 * Defines need entries that each tie one resource to a NeedKind, an amount and an epoch, grouped
 * into fine-food, comfort and luxury tables. Each lookup scans a single table through Find and
 * returns the matching entry or null. The Is checks are non-null tests on those lookups, and
 * LuxuryBudget derives spending from a household's savings.
 */
using System;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Content {
    public sealed class Need {
        public readonly Resource Resource;
        public readonly NeedKind Kind;
        public readonly float Amount;
        public readonly int Epoch;

        public Need(Resource resource, NeedKind kind, float amount, int epoch) {
            Resource = resource;
            Kind = kind;
            Amount = amount;
            Epoch = epoch;
        }
    }

    public static class Needs {
        public static readonly Need[] FineFoods = {
            new Need(Resource.Bread, NeedKind.FineFood, 0.4f, 2),
            new Need(Resource.Meat, NeedKind.FineFood, 0.15f, 2),
            new Need(Resource.Fruit, NeedKind.FineFood, 0.1f, 3),
        };

        public static readonly Need[] Comforts = {
            new Need(Resource.Pottery, NeedKind.Comfort, 0.05f, 1),
            new Need(Resource.Cloth, NeedKind.Comfort, 0.04f, 1),
            new Need(Resource.Ale, NeedKind.Comfort, 0.4f, 2),
            new Need(Resource.Oil, NeedKind.Comfort, 0.08f, 3),
            new Need(Resource.Glass, NeedKind.Comfort, 0.01f, 3),
        };

        public static readonly Need[] Luxuries = {
            new Need(Resource.Furniture, NeedKind.Luxury, 0.3f, 2),
            new Need(Resource.Wine, NeedKind.Luxury, 0.3f, 2),
            new Need(Resource.Spices, NeedKind.Luxury, 0.2f, 2),
            new Need(Resource.Jewelry, NeedKind.Luxury, 0.2f, 3),
        };

        public const float LuxuryShare = 0.01f;
        public const float LuxuryThreshold = 300f;

        public static Need FineFood(Resource r) {
            return Find(FineFoods, r);
        }

        public static Need Luxury(Resource r) {
            return Find(Luxuries, r);
        }

        public static bool IsLuxury(Resource r) {
            return Luxury(r) != null;
        }

        /// <summary>
        /// One percent of savings above 300. Savings of 500 give 0.01 × 200 = 2, while any amount
        /// at or below 300 yields 0 through Math.Max. A null household throws.
        /// </summary>
        public static float LuxuryBudget(Household h) {
            return LuxuryShare * Math.Max(0f, h.Savings - LuxuryThreshold);
        }

        public static Need Comfort(Resource r) {
            return Find(Comforts, r);
        }

        public static bool IsFineFood(Resource r) {
            return FineFood(r) != null;
        }

        /// <summary>
        /// A linear scan that returns the first entry whose resource matches, or null. The three
        /// tables hold distinct resources, so no entry shadows another.
        /// </summary>
        static Need Find(Need[] needs, Resource r) {
            for (int i = 0; i < needs.Length; i++) {
                if (needs[i].Resource == r) {
                    return needs[i];
                }
            }
            return null;
        }
    }
}
