// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Takes ElreNexTemperatureEventArgs, not the report args.
    /// </summary>
    public delegate void OverTempertureAlertHandler(object sender, ElreNexTemperatureEventArgs e);
}
