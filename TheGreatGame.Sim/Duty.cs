namespace TheGreatGame.Sim;

/// <summary>
/// What a command asks of a man.
/// </summary>
public enum Duty { None, Levy }
