// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Messages also use ElreNexListenerEventArgs.
    /// </summary>
    public delegate void MessageReceivedEventHandler(object sender, ElreNexListenerEventArgs e);
}
