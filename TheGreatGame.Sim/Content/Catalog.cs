/*
 * Holds the game's fixed building data as static readonly definitions, built once by the class's
 * static initializer. Small private helpers keep each entry to one expression: C makes a single
 * resource amount, Cost gathers amounts into an array, and OnLand and Shop fill the WorkplaceDef
 * constructor's trailing arguments. Shop outputs feed other entries, so chains can be traced
 * through the data. For example, StoneHouse costs Mortar, which the MortarYard makes from Lime and
 * Sand, and the LimeKiln needs Charcoal, which comes from Wood at the CharcoalKiln.
 */
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Content {
    public static class Catalog {
        public const float CampComfort = 0.15f;

        /// <summary>
        /// Builds a workplace with no input resources by passing null for inputs. It also passes 0
        /// and false for the last two arguments, so it suits farms, pits and mines.
        /// </summary>
        static WorkplaceDef OnLand(string id, string name, int epoch, int laborDays,
            ResourceAmount[] cost, float upkeep, Resource output, float perWorker,
            int maxWorkers) {
            return new WorkplaceDef(id, name, epoch, laborDays, cost, upkeep, output,
                perWorker, maxWorkers, null, 0f, false);
        }

        /// <summary>
        /// Works like OnLand, but forwards the trailing params amounts as the inputs array, so each
        /// Shop call lists its consumed resources after maxWorkers. With no trailing amounts, C#
        /// would pass an empty array rather than null.
        /// </summary>
        static WorkplaceDef Shop(string id, string name, int epoch, int laborDays,
            ResourceAmount[] cost, float upkeep, Resource output, float perWorker,
            int maxWorkers, params ResourceAmount[] inputs) {
            return new WorkplaceDef(id, name, epoch, laborDays, cost, upkeep, output,
                perWorker, maxWorkers, inputs, 0f, false);
        }

        /// <summary>
        /// A short alias for ResourceAmount. Amounts are floats, which allows fractional figures
        /// such as the LimeKiln's 0.5 Charcoal input.
        /// </summary>
        static ResourceAmount C(Resource r, float amount) {
            return new ResourceAmount(r, amount);
        }

        /// <summary>
        /// Returns the params array itself; because params allocates a fresh array on each call
        /// here, no two definitions share a cost array.
        /// </summary>
        static ResourceAmount[] Cost(params ResourceAmount[] items) {
            return items;
        }

        /// <summary>
        /// Argument order, read from Farm: id "farm", name, epoch 1, 10 labor days, a cost of 15
        /// Wood, upkeep 0.5, output Grain at perWorker 4, and maxWorkers 6.
        /// </summary>
        public static readonly WorkplaceDef Farm = OnLand("farm", "Ферма", 1, 10,
            Cost(C(Resource.Wood, 15f)), 0.5f, Resource.Grain, 4f, 6);
        public static readonly WorkplaceDef Fishery = OnLand("fishery", "Рыбацкая хижина", 1, 8,
            Cost(C(Resource.Wood, 15f)), 0.5f, Resource.Fish, 3.5f, 4);
        public static readonly WorkplaceDef HuntingLodge = OnLand("hunting", "Охотничья заимка", 1, 6,
            Cost(C(Resource.Wood, 10f)), 0.3f, Resource.Meat, 2f, 3);
        public static readonly WorkplaceDef SheepFarm = OnLand("sheep", "Овчарня", 1, 8,
            Cost(C(Resource.Wood, 15f)), 0.4f, Resource.Wool, 2f, 3);
        public static readonly WorkplaceDef Orchard = OnLand("orchard", "Сад", 2, 12,
            Cost(C(Resource.Wood, 10f)), 0.4f, Resource.Fruit, 3f, 4);
        public static readonly WorkplaceDef OliveGrove = OnLand("olives", "Оливковая роща", 2, 12,
            Cost(C(Resource.Wood, 10f)), 0.4f, Resource.Olives, 3f, 4);
        public static readonly WorkplaceDef Woodcutter = OnLand("woodcutter", "Хижина лесоруба", 1, 6,
            Cost(C(Resource.Wood, 10f)), 0.3f, Resource.Wood, 3f, 4);
        public static readonly WorkplaceDef Quarry = OnLand("quarry", "Каменоломня", 1, 15,
            Cost(C(Resource.Wood, 20f)), 0.8f, Resource.Stone, 2f, 6);
        public static readonly WorkplaceDef ClayPit = OnLand("claypit", "Глиняный карьер", 1, 5,
            Cost(C(Resource.Wood, 5f)), 0.3f, Resource.Clay, 3f, 4);
        public static readonly WorkplaceDef SandPit = OnLand("sandpit", "Песчаный карьер", 1, 5,
            Cost(C(Resource.Wood, 5f)), 0.2f, Resource.Sand, 4f, 3);
        /// <summary>
        /// Both mines also cost 10 Stone, and in this catalog Stone is output only by the Quarry.
        /// </summary>
        public static readonly WorkplaceDef IronMine = OnLand("ironmine", "Железный рудник", 2, 20,
            Cost(C(Resource.Wood, 30f), C(Resource.Stone, 10f)), 1f, Resource.IronOre, 2f, 6);
        public static readonly WorkplaceDef Vineyard = OnLand("vineyard", "Виноградник", 2, 12,
            Cost(C(Resource.Wood, 10f)), 0.4f, Resource.Grapes, 3f, 4);
        public static readonly WorkplaceDef SilverMine = OnLand("silvermine", "Серебряный рудник", 2, 20,
            Cost(C(Resource.Wood, 30f), C(Resource.Stone, 10f)), 1f, Resource.Silver, 2f, 4);

        /// <summary>
        /// The first shop entry consumes 3 Wood for Charcoal. Charcoal is in turn an input of the
        /// Brickworks, Tilery, LimeKiln, Glassworks, Bloomery, Toolsmith, Weaponsmith and Armorer.
        /// </summary>
        public static readonly WorkplaceDef CharcoalKiln = Shop("charcoal", "Углежогня", 1, 6,
            Cost(C(Resource.Wood, 10f), C(Resource.Clay, 10f)), 0.3f, Resource.Charcoal, 2f, 3,
            C(Resource.Wood, 3f));
        public static readonly WorkplaceDef Pottery = Shop("pottery", "Гончарня", 1, 10,
            Cost(C(Resource.Wood, 10f), C(Resource.Clay, 10f)), 0.8f, Resource.Pottery, 3f, 2,
            C(Resource.Clay, 2f), C(Resource.Wood, 1f));
        public static readonly WorkplaceDef Weaver = Shop("weaver", "Ткацкая", 1, 8,
            Cost(C(Resource.Wood, 15f)), 0.5f, Resource.Cloth, 2f, 3, C(Resource.Wool, 2f));

        public static readonly WorkplaceDef Sawmill = Shop("sawmill", "Лесопилка", 2, 12,
            Cost(C(Resource.Wood, 25f)), 1f, Resource.Planks, 3f, 4, C(Resource.Wood, 3f));
        /// <summary>
        /// Mill has the highest perWorker figure here, 10 Flour against 10 Grain input, but only 2
        /// workers. The Bakery then takes 4 Flour for its 6 Bread.
        /// </summary>
        public static readonly WorkplaceDef Mill = Shop("mill", "Мельница", 2, 15,
            Cost(C(Resource.Wood, 20f), C(Resource.Stone, 10f)), 1f, Resource.Flour, 10f, 2,
            C(Resource.Grain, 10f));
        public static readonly WorkplaceDef Bakery = Shop("bakery", "Пекарня", 2, 12,
            Cost(C(Resource.Wood, 15f), C(Resource.Clay, 10f)), 1f, Resource.Bread, 6f, 3,
            C(Resource.Flour, 4f));
        public static readonly WorkplaceDef Brewery = Shop("brewery", "Пивоварня", 2, 12,
            Cost(C(Resource.Wood, 20f), C(Resource.Planks, 5f)), 0.8f, Resource.Ale, 4f, 3,
            C(Resource.Grain, 3f));
        public static readonly WorkplaceDef OilPress = Shop("oilpress", "Маслобойня", 2, 10,
            Cost(C(Resource.Wood, 15f), C(Resource.Stone, 5f)), 0.6f, Resource.Oil, 2f, 2,
            C(Resource.Olives, 4f));

        public static readonly WorkplaceDef Brickworks = Shop("brickworks", "Кирпичный двор", 2, 12,
            Cost(C(Resource.Wood, 15f), C(Resource.Clay, 15f)), 1f, Resource.Bricks, 4f, 4,
            C(Resource.Clay, 3f), C(Resource.Charcoal, 1f));
        public static readonly WorkplaceDef Tilery = Shop("tilery", "Черепичня", 2, 10,
            Cost(C(Resource.Wood, 10f), C(Resource.Clay, 15f)), 0.8f, Resource.Tiles, 4f, 3,
            C(Resource.Clay, 2f), C(Resource.Charcoal, 1f));
        public static readonly WorkplaceDef LimeKiln = Shop("limekiln", "Известковая печь", 2, 10,
            Cost(C(Resource.Stone, 15f), C(Resource.Clay, 10f)), 0.8f, Resource.Lime, 3f, 3,
            C(Resource.Stone, 2f), C(Resource.Charcoal, 0.5f));
        public static readonly WorkplaceDef MortarYard = Shop("mortar", "Растворный двор", 2, 6,
            Cost(C(Resource.Wood, 10f)), 0.4f, Resource.Mortar, 3f, 2,
            C(Resource.Lime, 1f), C(Resource.Sand, 2f));
        /// <summary>
        /// Glassworks is epoch 3 and its cost is Bricks rather than Wood, so building it relies on
        /// Brickworks output. Glass then appears in both the Jeweler's cost and its inputs.
        /// </summary>
        public static readonly WorkplaceDef Glassworks = Shop("glass", "Стекольня", 3, 15,
            Cost(C(Resource.Bricks, 20f), C(Resource.Stone, 10f)), 1.5f, Resource.Glass, 2f, 3,
            C(Resource.Sand, 2f), C(Resource.Charcoal, 2f));

        /// <summary>
        /// Iron chain: IronMine ore plus Charcoal at the Bloomery gives Iron, which the Toolsmith,
        /// Weaponsmith and Armorer each take as an input.
        /// </summary>
        public static readonly WorkplaceDef Bloomery = Shop("bloomery", "Сыродутная печь", 2, 12,
            Cost(C(Resource.Stone, 15f), C(Resource.Clay, 15f)), 1f, Resource.Iron, 2f, 4,
            C(Resource.IronOre, 2f), C(Resource.Charcoal, 2f));
        public static readonly WorkplaceDef Toolsmith = Shop("toolsmith", "Кузница", 2, 10,
            Cost(C(Resource.Stone, 10f), C(Resource.Wood, 10f)), 0.8f, Resource.Tools, 2f, 2,
            C(Resource.Iron, 1f), C(Resource.Charcoal, 1f));
        public static readonly WorkplaceDef Weaponsmith = Shop("weaponsmith", "Оружейная", 2, 12,
            Cost(C(Resource.Stone, 10f), C(Resource.Planks, 10f)), 1f, Resource.Weapons, 1f, 3,
            C(Resource.Iron, 1f), C(Resource.Charcoal, 1f), C(Resource.Wood, 1f));
        public static readonly WorkplaceDef Armorer = Shop("armorer", "Бронная мастерская", 2, 12,
            Cost(C(Resource.Stone, 10f), C(Resource.Planks, 10f)), 1f, Resource.Armor, 1f, 3,
            C(Resource.Iron, 2f), C(Resource.Charcoal, 1f), C(Resource.Wool, 1f));
        public static readonly WorkplaceDef Winery = Shop("winery", "Винодельня", 2, 12,
            Cost(C(Resource.Wood, 15f), C(Resource.Pottery, 10f)), 0.8f, Resource.Wine, 3f, 3,
            C(Resource.Grapes, 4f));

        public static readonly WorkplaceDef Carpenter = Shop("carpenter", "Столярная", 2, 8,
            Cost(C(Resource.Wood, 10f), C(Resource.Planks, 5f)), 0.5f, Resource.Furniture, 1f, 3,
            C(Resource.Planks, 2f));
        public static readonly WorkplaceDef Jeweler = Shop("jeweler", "Ювелирная", 3, 10,
            Cost(C(Resource.Stone, 10f), C(Resource.Glass, 2f)), 1f, Resource.Jewelry, 1f, 2,
            C(Resource.Silver, 1f), C(Resource.Glass, 0.5f));

        /// <summary>
        /// Built with the constructor directly because it is the only workplace that passes 50 and
        /// true for the last two arguments, which OnLand and Shop fix at 0 and false. Its output
        /// and its single input are both Silver, with perWorker 0.
        /// </summary>
        public static readonly WorkplaceDef Mint = new WorkplaceDef("mint", "Монетный двор", 2, 20,
            Cost(C(Resource.Stone, 30f), C(Resource.Planks, 10f)), 2f, Resource.Silver,
            0f, 3, Cost(C(Resource.Silver, 5f)), 50f, true);

        /// <summary>
        /// The house entries' final fraction falls from StoneHouse 0.8 through BrickHouse 0.75,
        /// PlankHouse 0.65 and WoodenHouse 0.5 to ClayHouse 0.4.
        /// </summary>
        public static readonly HouseDef StoneHouse = new HouseDef("house_stone", "Каменный дом", 2, 20,
            Cost(C(Resource.Stone, 25f), C(Resource.Mortar, 5f), C(Resource.Tiles, 5f), C(Resource.Planks, 5f)),
            0.2f, 1, 0.8f);
        public static readonly HouseDef BrickHouse = new HouseDef("house_brick", "Кирпичный дом", 2, 16,
            Cost(C(Resource.Bricks, 25f), C(Resource.Mortar, 5f), C(Resource.Tiles, 5f)),
            0.2f, 1, 0.75f);
        public static readonly HouseDef PlankHouse = new HouseDef("house_planks", "Тёсаный дом", 2, 12,
            Cost(C(Resource.Planks, 15f), C(Resource.Wood, 5f)), 0.3f, 1, 0.65f);
        public static readonly HouseDef WoodenHouse = new HouseDef("house_wood", "Изба", 1, 10,
            Cost(C(Resource.Wood, 20f)), 0.3f, 1, 0.5f);
        public static readonly HouseDef ClayHouse = new HouseDef("house_clay", "Мазанка", 1, 8,
            Cost(C(Resource.Clay, 20f), C(Resource.Wood, 5f)), 0.3f, 1, 0.4f);

        /// <summary>
        /// Manor's final fraction (0.9) and its sixth argument (0.4) are the highest among the
        /// house entries, and its cost uses only shop outputs.
        /// </summary>
        public static readonly HouseDef Manor = new HouseDef("manor", "Усадьба", 2, 25,
            Cost(C(Resource.Bricks, 25f), C(Resource.Tiles, 10f), C(Resource.Planks, 10f)),
            0.4f, 1, 0.9f);

        public static readonly ClearingDef ClearForest = new ClearingDef("clearing",
            "Расчистка леса под пашню", 1, 20, Resource.Wood, Resource.Grain, 0.7f,
            C(Resource.Wood, 30f));

        /// <summary>
        /// Static readonly fields initialize in textual order, so this array must stay below every
        /// definition it lists; placed above them, it would hold null entries. It differs from
        /// declaration order only in putting SilverMine before Vineyard.
        /// </summary>
        public static readonly WorkplaceDef[] Workplaces = {
            Farm, Fishery, HuntingLodge, SheepFarm, Orchard, OliveGrove, Woodcutter,
            Quarry, ClayPit, SandPit, IronMine, SilverMine, Vineyard,
            CharcoalKiln, Pottery, Weaver, Sawmill, Mill, Bakery, Brewery, OilPress,
            Brickworks, Tilery, LimeKiln, MortarYard, Glassworks,
            Bloomery, Toolsmith, Weaponsmith, Armorer, Winery, Carpenter, Jeweler, Mint,
        };

        /// <summary>
        /// The same ordering rule applies; entries run from StoneHouse to ClayHouse, as declared.
        /// </summary>
        public static readonly HouseDef[] Houses = {
            StoneHouse, BrickHouse, PlankHouse, WoodenHouse, ClayHouse,
        };
    }
}
