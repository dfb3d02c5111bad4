namespace RaidMaster.Models
{
    /// <summary>
    /// Which keys unlock and retire raids. The order matches the Global tab's toolbar, whose index
    /// is cast to this enum.
    /// </summary>
    public enum ProgressionMode
    {
        PlayerKeys,
        GlobalKeys,
        IgnoreKeys
    }
}
