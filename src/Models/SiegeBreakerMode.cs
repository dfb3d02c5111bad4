namespace RaidMaster.Models
{
    /// <summary>
    /// How raiders get past player-base wards during a raid, in the Global tab's toolbar order.
    /// OutdoorsOnly lets them past only where no roof is above the point.
    /// </summary>
    public enum SiegeBreakerMode
    {
        Off,
        OutdoorsOnly,
        FullBypass
    }
}
