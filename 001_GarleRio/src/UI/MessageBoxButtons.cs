/*
 * OK is the first member, so it is the enum's default value and also ShowInfo's default argument.
 */
namespace GarleRio.UI
{
    public enum MessageBoxButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        AbortRetryIgnore
    }
}
