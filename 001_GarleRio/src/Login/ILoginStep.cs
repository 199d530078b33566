/*
 * Declares a login step that reports whether it can advance to the next step.
 */
namespace GarleRio.Login
{
    public interface ILoginStep
    {
        bool CanGoNext();
    }
}
