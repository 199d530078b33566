/*
 * Supplies the text, timestamp display and icon path for one notification. The date string and
 * icon path are worked out on each read from DateTimeStamp and Type.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using BrivaLin.Data;

namespace BrivaLin
{
    /// <summary>
    /// Notification stores information shown for a single notification item.
    /// It implements INotifyPropertyChanged to handle change events for the UI.
    /// </summary>
    public class Notification : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Notification()
        {
            this.Title = string.Empty;
            this.Description = string.Empty;
            this.Type = NotificationTypes.general;
            // DateTime.MinValue has Kind Unspecified, which ToLocalTime treats as UTC.
            this.DateTimeStamp = DateTime.MinValue;
        }

        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime DateTimeStamp { get; set; }

        public string DateTimeDisplay
        {
            get
            {
                // Converts to local time before formatting, so a UTC timestamp shows in the
                // machine's time zone. It joins the current culture's short-date and long-time
                // patterns with a space.
                return DateTimeStamp.ToLocalTime().ToShortDateString()
                    + " "
                    + DateTimeStamp.ToLocalTime().ToLongTimeString();
            }
        }
        public NotificationTypes Type { get; set; }

        /// <summary>
        /// Notification does not override GetHashCode, so Id belongs to the object instance and
        /// does not come from its content.
        /// </summary>
        public int Id => this.GetHashCode();

        public string IconPath
        {
            get
            {
                if (this.Type == NotificationTypes.team_approval)
                {
                    return "./images/team-icon.png";
                }
                else
                {
                    return "./images/notification-icon.png";
                }
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
