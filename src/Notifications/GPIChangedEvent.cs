// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// GPI changes carry ElreNexGPIChangedEventArgs.
    /// </summary>
    public delegate void GPIChangedEventHandler(object sender, ElreNexGPIChangedEventArgs e);
}
