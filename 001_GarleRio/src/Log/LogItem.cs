/*
 * Holds one log entry's time, severity and text, and maps the severity to an icon image path for
 * display.
 */
using System;
using BrivaLin;

namespace GarleRio.Log
{
    public class LogItem
    {
        public DateTime EventDateTime { get; set; }
        public SeverityLevel Severity { get; set; }
        public string Message { get; set; }

        public string IconPath
        {
            get
            {
                // Error and Critical share the error icon and Warning uses the information icon;
                // Info and any other level return null, meaning no icon path.
                switch (Severity)
                {
                    case SeverityLevel.Error:
                    case SeverityLevel.Critical:
                        return "/images/error_32.png";
                    case SeverityLevel.Warning:
                        return "/images/information_32.png";
                    default:
                        return null;
                }
            }
        }
    }
}
