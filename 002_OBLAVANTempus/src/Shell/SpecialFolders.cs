/*
 * Groups three directory path strings into one immutable positional record that compares by value.
 */
namespace OBLAVAN.Tempus.Shell;

public record SpecialFolders(
    string DefaultsDirectory,
    string ReportGenerationDirectory,
    string CompetitionDirectory
);
