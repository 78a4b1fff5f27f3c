/*
 * Goods the economy handles, roughly grouped by line: foods and drinks, raw materials, worked
 * materials, crafts and luxuries.
 */
namespace TheGreatGame.Sim.Economy;

public enum Resource
{
    Grain, Fish, Meat, Fruit,
    Flour, Bread, Ale, Olives, Oil,
    Wood, Stone, Clay, Sand, IronOre, Silver, Wool,
    Planks, Charcoal, Bricks, Tiles, Lime, Mortar,
    Glass, Pottery, Cloth, Iron, Tools, Weapons, Armor,
    Grapes, Wine, Furniture, Jewelry, Spices,
}
