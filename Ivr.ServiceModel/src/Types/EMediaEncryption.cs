/*
 * Lists three encryption levels: NotSupported is set to zero, and the next two follow as one and
 * two.
 */
namespace Ivr.ServiceModel.Types
{
    public enum EMediaEncryption
    {
        NotSupported = 0,
        Supported,
        Required,
    }
}
