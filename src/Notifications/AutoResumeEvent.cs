// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Auto-resume notification with the usual sender and args.
    /// </summary>
    public delegate void AutoResumeEventHandler(object sender, ElreNexAutoResumeEventArgs e);
}
