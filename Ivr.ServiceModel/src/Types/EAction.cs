/*
 * Lists action kinds, with Invalid first so that it is the zero default.
 */
namespace Ivr.ServiceModel.Types
{
    public enum EAction
    {
        Invalid,
        Disconnect,
        VoiceMail,
        TelNumber,
        SipAddress,
        OtherQueue,
    }
}
