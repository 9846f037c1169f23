/*
 * Lists forwarding kinds, with Invalid as the zero default value.
 */
namespace Ivr.ServiceModel.Types
{
    public enum ForwardType
    {
        Invalid,
        OldCall,
        NewCall,
    }
}
