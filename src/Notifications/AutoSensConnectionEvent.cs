// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Raised with ElreNexAutoSensConnectionEventArgs.
    /// </summary>
    public delegate void AutoSensConnectionEventHandler(object sender, ElreNexAutoSensConnectionEventArgs e);
}
