/*
 * Provides a preview notification feed holding one success entry with a long placeholder
 * description.
 */
using System;
using System.Collections.ObjectModel;
using BrivaLin;

namespace GarleRio.Mock
{
    /// <summary>
    /// Notifications live feed mock
    /// </summary>
    public class MockNotifications
    {
        public MockNotifications()
        {
            Notifications = new ObservableCollection<Notification>();
            // DateTimeStamp is taken from DateTime.Now when the mock is constructed, so each
            // instance shows its own creation time.
            Notifications.Add(new Notification
            {
                Type = NotificationTypes.Success,
                Title = "Notification Title",
                Description = "Hi there im using a ListView in wpf and have " +
                              "a few columns that have auto width, now i want " +
                              "some padding on them but im a bit unsure how to do this ? " +
                              "i have a red background on my header and then text in there, but i " +
                              "want to have some space between the border of the box and the text...",
                DateTimeStamp = DateTime.Now
            });
        }

        /// <summary>
        /// Get-only, but the collection stays observable, so items added later reach bound views.
        /// </summary>
        public ObservableCollection<Notification> Notifications { get; }
    }
}
