namespace OBLAVAN.Tempus.Reports.Csv;

using Spin.Pillars.FileSystem;

/// <summary>
/// View model that generates a csv document from the initialized report
/// </summary>
public abstract class CsvReportViewModel : ReportViewModel
{
    /// <summary>
    /// Generate the csv contents
    /// </summary>
    public abstract string Generate();

    public CsvReportViewModel(Report report)
        : base(report)
    {
    }

    /// <summary>
    /// Writes the generated text to the file with the flag set to true, which is passed to the
    /// file's Write method unchanged.
    /// </summary>
    public virtual void Generate(File file)
    {
        file.Write(this.Generate(), true);
    }
}
