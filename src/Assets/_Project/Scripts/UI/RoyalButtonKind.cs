/// <summary>
/// Nine button kinds, Primary through MatchReady, with no explicit values.
/// </summary>
public enum RoyalButtonKind { Primary, Secondary, Surface, Action, Shop, Success, Danger, MatchQuiet, MatchReady }
