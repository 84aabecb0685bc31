// Replacement for OBLAVAN.FinishLynx (not served by any registry): the photo-finish result the project reads.
using System;

namespace OBLAVAN.FinishLynx
{
   public class RaceResult
   {
      /// <summary>The skater's number.</summary>
      public int? ID { get; set; }
      public TimeSpan? FinishTime { get; set; }
      public string? Status { get; set; }
   }
}
