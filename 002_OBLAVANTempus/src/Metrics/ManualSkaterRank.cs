/*
 * Plain mutable holder of a skater's rank and points, with no logic.
 */
namespace OBLAVAN.Tempus.Metrics;

public class ManualSkaterRank
{
    public int Rank { get; set; }
    public Skater Skater { get; set; }
    public decimal Points { get; set; }
}
