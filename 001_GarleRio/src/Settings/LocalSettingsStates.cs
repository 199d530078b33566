namespace GarleRio.Settings
{
    public enum LocalSettingsStates
    {
        Unknown,
        SaveRequired,
        Current
    }
}
