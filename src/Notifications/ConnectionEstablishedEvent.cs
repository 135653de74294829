// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Shares ElreNexListenerEventArgs with ConnectionClosed.
    /// </summary>
    public delegate void ConnectionEstablishedEventHandler(object sender, ElreNexListenerEventArgs e);
}
