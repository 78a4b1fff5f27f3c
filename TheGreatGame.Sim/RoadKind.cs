namespace TheGreatGame.Sim;

/// <summary>
/// What kind of way a road is.
/// </summary>
public enum RoadKind { Highway, Street, Lane, Road }
