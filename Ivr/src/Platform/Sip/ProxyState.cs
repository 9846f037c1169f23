/*
 * Reports a SIP proxy's state as Unknown, which is zero and the default value, Up or Down.
 */
namespace Ivr.Platform.Sip
{
    enum ProxyState
    {
        Unknown = 0,
        Up = 1,
        Down = 2,
    }
}
