// Stand-in for UCMA's presence types (Microsoft.Rtc.Collaboration.Presence): the availability states of a contact.
namespace Microsoft.Rtc.Collaboration.Presence
{
    /// <summary>Availability of a contact, ordered from available to offline (the presence protocol's numbers).</summary>
    public enum PresenceAvailability
    {
        None = 0,
        Online = 3500,
        IdleOnline = 5000,
        Busy = 6500,
        IdleBusy = 7500,
        DoNotDisturb = 9500,
        BeRightBack = 12500,
        Away = 15500,
        Offline = 18500
    }
}
