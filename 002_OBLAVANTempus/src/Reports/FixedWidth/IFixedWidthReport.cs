/*
 * A report that builds a fixed-width view model and renders to text or to a file.
 */
using Spin.Pillars.FileSystem;

namespace OBLAVAN.Tempus.Reports.FixedWidth
{
    public interface IFixedWidthReport
    {
        FixedWidthReportViewModel GenerateCsvViewModel();
        string Render(bool includeHeaders = false);
        void Render(File file);
    }
}
