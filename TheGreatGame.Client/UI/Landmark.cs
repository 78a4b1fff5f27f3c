/*
 * Two landmark kinds; Seat comes first, so it is the default value.
 */
namespace TheGreatGame.Client.UI;

public enum Landmark
{
    Seat,
    Market,
}
