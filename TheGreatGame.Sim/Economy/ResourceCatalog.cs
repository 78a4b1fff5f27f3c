/*
 * Holds the static table of tradeable resources. ResourceInfo keeps one definition per resource in
 * an array that is indexed by the resource's enum value. It offers lookups for the definition, the
 * display name, whether a resource is food and whether it is a staple. All lists every resource
 * value from 0 to Count − 1 in order. Other code uses it to walk every resource. ResourceAmount
 * pairs a resource with a quantity, for use in costs, inputs and yields.
 */
namespace TheGreatGame.Sim.Economy;

public sealed class ResourceDef
{
    public readonly Resource Id;
    public readonly string Name;
    public readonly float BasePrice;
    /// <summary>
    /// Fraction of the stock lost per day; Stockpile.Spoil multiplies the stock by (1 − Spoilage).
    /// </summary>
    public readonly float Spoilage;
    /// <summary>
    /// A value above zero makes IsFood return true.
    /// </summary>
    public readonly float Food;
    public readonly float Basket;
    /// <summary>
    /// Of the entries in the table, only Spices set this flag.
    /// </summary>
    public readonly bool ImportOnly;

    public ResourceDef(Resource id, string name, float basePrice, float spoilage = 0f, float food = 0f,
                       float basket = 0f, bool importOnly = false)
    {
        Id         = id;
        Name       = name;
        BasePrice  = basePrice;
        Spoilage   = spoilage;
        Food       = food;
        Basket     = basket;
        ImportOnly = importOnly;
    }
}

public static class ResourceInfo
{
    /// <summary>
    /// Must equal the number of entries in Defs; every per-resource array in the economy is sized
    /// from it.
    /// </summary>
    public const int Count = 34;

    /// <summary>
    /// Builds the list by casting each integer from 0 to 33 to Resource. This assumes the enum
    /// values are contiguous from zero.
    /// </summary>
    static Resource[] BuildAll()
    {
        var all = new Resource[Count];
        for (int i = 0; i < Count; i++)
            all[i] = (Resource)i;
        return all;
    }

    /// <summary>
    /// Looks the definition up by position, so each entry in Defs must sit at the index equal to
    /// its Resource value.
    /// </summary>
    public static ResourceDef Def(Resource resource) => Defs[(int)resource];

    public static string DisplayName(Resource resource) => Defs[(int)resource].Name;

    /// <summary>
    /// Grain, Fish, Meat, Fruit and Bread are food here. Flour is not, because its food value is
    /// zero.
    /// </summary>
    public static bool IsFood(Resource resource) => Defs[(int)resource].Food > 0f;

    /// <summary>
    /// Only grain and fish count as staples. Bread is food but is not a staple.
    /// </summary>
    public static bool IsStaple(Resource resource) => resource == Resource.Grain || resource == Resource.Fish;

    /// <summary>
    /// The entries are listed in the same order as the enum indices that Def uses. Arguments left
    /// out keep their defaults: zero spoilage, food and basket, and not import-only. Example: Stone
    /// has only a base price of 5.
    /// </summary>
    static readonly ResourceDef[] Defs =
    {
        new ResourceDef(Resource.Grain,     "Зерно",      2f,   0.003f, 1f, 1f),
        new ResourceDef(Resource.Fish,      "Рыба",       2f,   0.04f,  1f, 0.5f),
        new ResourceDef(Resource.Meat,      "Мясо",       4f,   0.05f,  1f, 0.3f),
        new ResourceDef(Resource.Fruit,     "Фрукты",     3f,   0.03f,  1f, 0.1f),
        new ResourceDef(Resource.Flour,     "Мука",       2.6f, 0.002f, 0f, 0f),
        new ResourceDef(Resource.Bread,     "Хлеб",       3f,   0.05f,  1f, 0.5f),
        new ResourceDef(Resource.Ale,       "Эль",        3f,   0.01f,  0f, 0.2f),
        new ResourceDef(Resource.Olives,    "Оливки",     2f,   0.01f,  0f, 0f),
        new ResourceDef(Resource.Oil,       "Масло",      8f,   0.002f, 0f, 0.1f),
        new ResourceDef(Resource.Wood,      "Дерево",     3f,   0f,     0f, 0.2f),
        new ResourceDef(Resource.Stone,     "Камень",     5f),
        new ResourceDef(Resource.Clay,      "Глина",      2.5f),
        new ResourceDef(Resource.Sand,      "Песок",      1.5f),
        new ResourceDef(Resource.IronOre,   "Руда",       4f),
        new ResourceDef(Resource.Silver,    "Серебро",    8f),
        new ResourceDef(Resource.Wool,      "Шерсть",     3f),
        new ResourceDef(Resource.Planks,    "Доски",      7f),
        new ResourceDef(Resource.Charcoal,  "Уголь",      8f),
        new ResourceDef(Resource.Bricks,    "Кирпич",     6f),
        new ResourceDef(Resource.Tiles,     "Черепица",   5f),
        new ResourceDef(Resource.Lime,      "Известь",    7f),
        new ResourceDef(Resource.Mortar,    "Раствор",    6f),
        new ResourceDef(Resource.Glass,     "Стекло",     15f,  0f,     0f, 0.02f),
        new ResourceDef(Resource.Pottery,   "Горшки",     6f,   0f,     0f, 0.1f),
        new ResourceDef(Resource.Cloth,     "Сукно",      6f,   0f,     0f, 0.1f),
        new ResourceDef(Resource.Iron,      "Железо",     15f),
        new ResourceDef(Resource.Tools,     "Инструмент", 18f),
        new ResourceDef(Resource.Weapons,   "Оружие",     40f),
        new ResourceDef(Resource.Armor,     "Доспехи",    55f),
        new ResourceDef(Resource.Grapes,    "Виноград",   2f,   0.03f),
        new ResourceDef(Resource.Wine,      "Вино",       6f),
        new ResourceDef(Resource.Furniture, "Мебель",     22f),
        new ResourceDef(Resource.Jewelry,   "Украшения",  30f),
        new ResourceDef(Resource.Spices,    "Пряности",   12f,  0f,     0f, 0f, true),
    };

    /// <summary>
    /// Declared after Defs. Static initializers run in textual order, so Defs is already filled
    /// when this runs.
    /// </summary>
    public static readonly Resource[] All = BuildAll();
}

public readonly struct ResourceAmount
{
    public readonly Resource Resource;
    public readonly float Amount;

    public ResourceAmount(Resource resource, float amount)
    {
        Resource = resource;
        Amount   = amount;
    }
}
