// ReSharper disable once CheckNamespace

namespace RFID.Notifications
{
    /// <summary>
    /// This uses the standard sender-plus-event-args shape for notifications.
    /// </summary>
    public delegate void AntennaConnectionChangedEventHandler(object sender, ElreNexAntennaConnectionChangedEventArgs e);
}
