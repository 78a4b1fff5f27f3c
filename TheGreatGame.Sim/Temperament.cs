namespace TheGreatGame.Sim;

/// <summary>
/// What a man's spirit is made of.
/// </summary>
public enum Temperament { Steady, Brave, Cowardly, Reckless, Stubborn }
