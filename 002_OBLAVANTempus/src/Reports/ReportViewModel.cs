namespace OBLAVAN.Tempus.Reports;

/// <summary>
/// Renders one report; derived view models read it through a property of the report's own type.
/// </summary>
public abstract class ReportViewModel
{
    public Report Report { get; }

    protected ReportViewModel(Report report)
    {
        Report = report ?? throw new ArgumentNullException(nameof(report));
    }
}
