/*
 * Unknown is the first member, so it is the value a field of this type holds by default.
 */
namespace GarleRio.Settings
{
    public enum LocalSettingsStates
    {
        Unknown,
        SaveRequired,
        NotCurrent,
        Current
    }
}
