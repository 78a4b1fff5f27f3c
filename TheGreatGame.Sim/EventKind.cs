namespace TheGreatGame.Sim;

/// <summary>
/// What kind of thing happened.
/// </summary>
public enum EventKind { Building, Economy, People, War, Epoch }
