// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Errors arrive as ElreNexListenerEventArgs.
    /// </summary>
    public delegate void ErrorEventHandler(object sender, ElreNexListenerEventArgs e);
}
