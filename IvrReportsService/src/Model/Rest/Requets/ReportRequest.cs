/*
 * Date range posted to every ReportsController action; both bounds carry the Required annotation
 * for model validation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IvrReportsService.Model.Rest.Requets
{
    public class ReportRequest
    {
        [Required]
        public DateTime StartDate { get; set; }
        [Required]
        public DateTime EndDate { get; set; }
        public ReportRequest()
        {
        }
    }
}
