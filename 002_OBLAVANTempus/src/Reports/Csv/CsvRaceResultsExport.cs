/*
 * Writes race and distance results as one flat CSV table under a fixed fourteen-column header.
 * Race rows come first, then distance rows, and both use the same column order except that race
 * rows leave Points empty. Each field goes through an Append overload that writes the value and
 * then a comma, so every row ends with a comma before the line break.
 */
namespace OBLAVAN.Tempus.Reports.Csv;

using System;
using System.Linq;
using System.Text;

internal class CsvRaceResultsExport : CsvReportViewModel
{
    public RaceResultsExport Report
    {
        get { return base.Report as RaceResultsExport; }
    }
    public override string Generate()
    {
        var csv = new StringBuilder();
        csv.AppendLine("Event,Distance,Division,Round,Group,Skater Number,Skater Name,Place,Skater Status,Race Status,Time,Points,Rank,Club");

        foreach (var result in this.Report.Races)
        {
            Append(csv, result.EventNumber);
            Append(csv, result.Distance);
            Append(csv, result.Division);
            Append(csv, result.Round);
            Append(csv, result.Group);
            Append(csv, result.SkaterNumber);
            Append(csv, result.SkaterName);
            Append(csv, result.FinishPlace);
            Append(csv, result.Tags);
            Append(csv, result.Status);
            Append(csv, result.Time?.ToSkateResult());
            // Races carry no points, so this empty field keeps Rank and Club under their header
            // columns.
            Append(csv, string.Empty);
            Append(csv, result.Rank);
            Append(csv, result.Club);
            csv.AppendLine();
        }

        foreach (var result in this.Report.Distances)
        {
            Append(csv, result.EventNumber);
            Append(csv, result.Distance);
            Append(csv, result.Division);
            Append(csv, result.Round);
            Append(csv, result.Group);
            Append(csv, result.SkaterNumber);
            Append(csv, result.SkaterName);
            Append(csv, result.FinishPlace);
            Append(csv, result.Tags);
            Append(csv, result.Status);
            Append(csv, result.Time?.ToSkateResult());
            Append(csv, result.Points);
            Append(csv, result.Rank);
            Append(csv, result.Club);
            csv.AppendLine();
        }

        return csv.ToString();
    }

    /// <summary>
    /// Every overload writes the separator itself, so callers never add commas.
    /// </summary>
    private void Append(StringBuilder sb, int value)
    {
        sb.Append(value);
        sb.Append(',');
    }

    /// <summary>
    /// A null value appends nothing, which leaves an empty field between commas.
    /// </summary>
    private void Append(StringBuilder sb, int? value)
    {
        sb.Append(value);
        sb.Append(',');
    }

    private void Append(StringBuilder sb, char? value)
    {
        sb.Append(value);
        sb.Append(',');
    }

    private void Append(StringBuilder sb, decimal? value)
    {
        sb.Append(value);
        sb.Append(',');
    }

    /// <summary>
    /// A null string becomes an empty field. A value that holds a comma is wrapped in double quotes
    /// so it stays one field; for example, Smith, J becomes "Smith, J".
    /// </summary>
    private void Append(StringBuilder sb, string? value)
    {
        if (value != null)
        {
            if (value.Contains(','))
            {
                sb.Append('"');
                sb.Append(value);
                sb.Append('"');
            }
            else
            {
                sb.Append(value);
            }
        }

        sb.Append(',');
    }

    public CsvRaceResultsExport(RaceResultsExport report)
        : base(report)
    {
    }
}
