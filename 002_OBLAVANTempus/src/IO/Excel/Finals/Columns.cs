/*
 * Names the columns of the event and skater tables for finals data in Excel, one member per
 * column; the order of the members fixes their numeric values.
 */
namespace OBLAVAN.Tempus.IO.Excel.Finals
{
    public enum EventColumn
    {
        Number,
        Division,
        Gender,
        Distance,
        Round,
        Format,
        QualificationTable,
        OnTheLine,
        Rules,
    }

    public enum SkaterColumn
    {
        SkaterNumber,
        Gender,
        FirstName,
        LastName,
        DisplayName,
        Affiliation,
        Club,
        Team,
        Tags,
        RacingDivision,
        ScoringDivision,
        BirthDate,
        GlobalSeed,
        SeedDistance,
        SeedTime,
        Coach,
        OBLAVANMemberNumber,
    }
}
