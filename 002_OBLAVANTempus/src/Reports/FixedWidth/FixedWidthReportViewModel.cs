namespace OBLAVAN.Tempus.Reports.FixedWidth;

public abstract class FixedWidthReportViewModel : ReportViewModel
{
    public abstract string Generate();
    /// <summary>
    /// Has no setter, so it stays false and headers are only written if a derived class changes
    /// that.
    /// </summary>
    public bool IncludeHeader { get; }

    protected FixedWidthReportViewModel(Report report) : base(report)
    {
    }
}
