/*
 * The default Render methods build a new CSV view model on each call and either return its text or
 * write it to a file.
 */
namespace OBLAVAN.Tempus.Reports.Csv;

using Spin.Pillars.FileSystem;

public interface ICsvReport
{
    CsvReportViewModel GenerateCsvViewModel();

    public string Render()
    {
        return this.GenerateCsvViewModel().Generate();
    }
    public void Render(File file)
    {
        this.GenerateCsvViewModel().Generate(file);
    }
}
