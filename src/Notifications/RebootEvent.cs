// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Reboot notices reuse ElreNexListenerEventArgs.
    /// </summary>
    public delegate void RebootEventHandler(object sender, ElreNexListenerEventArgs e);
}
