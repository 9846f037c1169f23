/*
 * Classifies a SIP proxy as Primary or Backup, with zero, the default value, meaning Invalid.
 */
namespace Ivr.Platform.Sip
{
    enum ProxyType
    {
        Invalid = 0,
        Primary = 1,
        Backup = 2,
    }

}
