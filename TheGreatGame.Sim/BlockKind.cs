namespace TheGreatGame.Sim;

/// <summary>
/// What use a block of land is to be put to.
/// </summary>
public enum BlockKind { Homes, Crafts, Fields }
