/*
 * One status line: an area, its text and whether it failed. Area and Text can be set only inside
 * this assembly.
 */
namespace GarleRio.Settings
{
    public class ConnectionStatus
    {
        public string Area { get; internal set; }
        public string Text { get; internal set; }
        public bool IsFailure { get; set; }
    }
}
