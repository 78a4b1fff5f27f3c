namespace TheGreatGame.Sim.Content;

/// <summary>What a thing wanted settles.</summary>
public enum NeedKind { FineFood, Comfort, Luxury }
