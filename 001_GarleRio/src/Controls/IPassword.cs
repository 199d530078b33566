/*
 * Exposes a readable and writable Password string; LoginViewModel implements it.
 */
namespace GarleRio.Controls
{
    public interface IPassword
    {
        string Password { get; set; }
    }
}
