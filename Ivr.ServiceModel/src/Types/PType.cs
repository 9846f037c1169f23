/*
 * Lists three PType values, with Invalid first so that it is the zero default.
 */
namespace Ivr.ServiceModel.Types
{
    public enum PType
    {
        Invalid,
        File,
        Text,
    }
}
