// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Only this delegate uses args without the ElreNex prefix.
    /// </summary>
    public delegate void HeartbeatEventHandler(object sender, HeartbeatEventArgs e);
}
