namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The five candle-light glow color families.
/// </summary>
public enum CandleLightColor
{
    /// <summary>
    /// Amber is first, so a default or unset value falls to amber.
    /// </summary>
    Amber,
    WarmWhite,
    RoseGold,
    MoonBlue,
    Mint
}
