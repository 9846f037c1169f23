/*
 * Lists lower-case routing method names, with invalid first so that it is the zero default.
 */
namespace Ivr.ServiceModel.Types
{
    public enum RoutingMethod
    {
        invalid,
        serial,
        parallel,
        roundRobin,
        longestIdle,
        attendant,
    }
}
