/*
 * Two client view modes; Strategy comes first, so it is the default value.
 */
namespace TheGreatGame.Client.View;

public enum ViewMode { Strategy, Lord }
