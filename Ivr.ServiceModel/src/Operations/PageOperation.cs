/*
 * Optional Start and Count paging fields inherited by request DTOs.
 */
namespace Ivr.ServiceModel.Operations
{
    public class PageOperation
    {
        public int? Start { get; set; }

        public int? Count { get; set; }
    }
}
