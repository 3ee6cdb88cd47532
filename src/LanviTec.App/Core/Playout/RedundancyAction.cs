namespace LanviTec.App.Core.Playout;

/// <summary>
/// Roller arası tek bir redundancy aksiyonu.
/// </summary>
public enum RedundancyAction
{
    /// <summary>
    /// Values are implicit by position; inserting a member renumbers every member after it.
    /// </summary>
    None,
    Stop,
    Filler,
    Play,
    Resync,
    Pause,
    Resume,
}
