namespace OBLAVAN.Tempus.Reports.FixedWidth;

public abstract class FixedWidthReportViewModel : ReportViewModel
{
    public abstract string Generate();
    /// <summary>
    /// False unless set, so headers are only written when asked for.
    /// </summary>
    public bool IncludeHeader { get; set; }

    protected FixedWidthReportViewModel(Report report) : base(report)
    {
    }
}
