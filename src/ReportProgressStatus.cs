/*
 * Progress snapshot for one report instance, returned by GetProgress.
 */
namespace Talrenia.TelerikReporting;
public class ReportProgressStatus
{
    public decimal ProgressPercentage { get; set; }
    public bool ProgressComplete { get; set; }
    public bool ProgressSpinner { get; set; }
}
