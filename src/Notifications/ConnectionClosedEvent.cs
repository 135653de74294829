// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Shares ElreNexListenerEventArgs with the other listener events.
    /// </summary>
    public delegate void ConnectionClosedEventHandler(object sender, ElreNexListenerEventArgs e);
}
