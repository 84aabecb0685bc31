/*
 * Models one heat within a progression group. It holds the skaters assigned to the heat, numbers
 * their lanes from the round's position seeds, places finishers by official time with equal times
 * sharing a place, and flags direct qualifiers by computed rank. ProcessResults sets the order of
 * these steps: place, then optionally clear and recompute qualifiers (and the group's, once the
 * whole group is raced), then rerank the distance and optionally seed the next unraced distance.
 * Round and Event are both read through Group, so Group must be set before they are used.
 */
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Formats.Progression
{
  public class ProgressionRace : Race, ISerializable
  {
    public ProgressionGroup Group { get; set; }
    public ProgressionRound Round => Group.Round;
    public int Heat { get; set; }
    public int NumberOfSkaters { get; set; }

    public List<SkaterAssignment> SkaterAssignments { get; private set; } = new();

    public bool IsSeeded => Skaters.Any();

    public bool IsScored
    {
      get
      {
        // Without qualifiers, any advancing result counts as scored; with them, the heat is scored
        // once the number of direct qualifiers reaches the group's required count.
        if (!Group.HasQualifiers)
        {
          return Results.Any(x => x.IsAdvancing);
        }

        return Results.Count(x => x.IsDirectQualifier) >= Group.DirectQualifiers.Value; 
      }
    }

    public override Event Event => Group.Round;
    public override IEnumerable<Skater> Skaters => SkaterAssignments.Select(x => x.Skater);

    public string ValidationError
    {
      get
      {
        if (NumberOfSkaters == 0)
        {
          return "No Skaters Configured to Race";
        }
        return null;
      }
    }

    public bool IsConfigurationValid => ValidationError == null;

    public ProgressionRace(ProgressionGroup group, int? heat = default)
    {
      Group = group;
      // With no heat given, the race numbers itself after the group's existing races, e.g. two
      // races already present gives heat 3; the constructor does not add itself to group.Races.
      Heat = heat ?? group.Races.Count + 1;
    }

    /// <summary>
    /// Single throws when the skater has no assignment here or has more than one.
    /// </summary>
    public SkaterAssignment this[Skater skater] => SkaterAssignments.Single(x => x.Skater == skater);

    public bool IsSame( ProgressionRace race )
    {
      return Group.IsSame( race.Group ) && Heat == race.Heat;
    }

    public void QualifySkaters()
    {
      if(!Group.HasQualifiers)
        throw new InvalidOperationException( $"Qualifiers not specified for '{this}'" );

      // determine ranking to common skaters
      var ranking = ComputedSkaterRank.Compute(Skaters, 
        Group.Round.Settings.DirectQualifiers,
        new SelectorContext(this)
      ).ToDictionary(x => x.Skater, x => x.Rank);

      // loop through until we have enough direct qualifiers
      var it = Results.Where( x => x.CanQualify ).OrderBy(x => ranking[x.Skater] ?? 999  ).GetEnumerator();
      // Candidates are taken in computed rank order, with unranked skaters sorted last as 999,
      // until the group's count is met or candidates run out. Existing flags are not cleared here,
      // which is why ProcessResults calls DeQualifySkaters first.
      int q = 0;
      while( q < Group.DirectQualifiers.Value && it.MoveNext() )
      {
        it.Current.IsDirectQualifier = true;
        q++;
      }
    }

    public void PlaceSkaters()
    {
      Results.ForEach(x => {
        x.FinishPlace = null;
      });

      // first place distances
      Results.Where(x => x.CanPlace).OrderBy(x => x.OfficialTime ?? TimeSpan.MaxValue)
      .ForEach( ( x, p ) => x.FinishPlace = p + 1);

      // Ties copy the previous result's already-adjusted place, so times 10.0, 10.0, 10.0, 10.5
      // give places 1, 1, 1, 4. Placeable results with no time sort last as TimeSpan.MaxValue, and
      // two such results compare equal and share a place.
      var placed = Results.Where( x => x.FinishPlace.HasValue ).OrderBy( x => x.FinishPlace ).ToList();
      if( placed.Count > 1 )
      {
        for( int i = 1; i < placed.Count; i++ )
        {
          // mark as tied
          RaceResult curr = placed[ i ], prev = placed[i -1];
          if( curr.OfficialTime == prev.OfficialTime )
          {
            curr.FinishPlace = prev.FinishPlace;
          }
        }
      }
    }

    public void AssignLanes()
    {
      var seeds = Group.Round.PositionSeeds;
      if( !seeds.Any() )
        throw new InvalidOperationException( "Seeds have not been calculated for this round" );

      // Lanes are numbered from 1 in ascending seed order.
      SkaterAssignments.OrderBy( x => seeds[x.Skater] ).ForEach( ( x, p ) => x.Position = p + 1 );
      // Sorting by position makes Skaters enumerate in lane order.
      SkaterAssignments.Sort( x => x.Position ); // important
    }

    void DeQualifySkaters()
    {
      foreach (var r in Results)
      {
        r.IsDirectQualifier = false;
        r.IsExtraQualifier = false;
        r.IsSkipped = false;
      }
    }

    public void ProcessResults()
    {
        ProcessResults(AutomationPreferences.Default);
    }

    public void ProcessResults( AutomationPreferences automation )
    {
      PlaceSkaters();

      // mark qualifiers accordingly
      if (automation.AutoQualifySkaters)
      {
        if( Group.HasQualifiers )
        {
          DeQualifySkaters();
          QualifySkaters();
          if (Group.IsRaced)
          {
            Group.QualifySkaters();
          }
        }
      }

      // update rankings
      Group.Round.Distance.RankSkaters(true);

      // seed distance to next one
      if (automation.AutoSeedDistances && Group.Round.Distance.IsRaced)
      {
        // find next one
        var next = Group.Round.Distance.Division.Distances.FirstOrDefault(x => !x.IsRaced);
        // Takes the first unraced distance in the division's order and seeds only its first round.
        if (next != null)
        {
          // seed now
          next.Rounds.First().Seed();
        }
      }
    }

    public void FakeResults(List<RaceResult> results = null)
    {
      if(results == null)
      {
        results = new List<RaceResult>();
      }

      var offset = TimeSpan.FromSeconds( 10 );
      int place = 1;

      // Each heat and group letter shifts the start time, e.g. group B, heat 2 starts at 10 s + 2
      // ms + 10 ms = 10.012 s.
      offset = offset.Add(TimeSpan.FromMilliseconds(Heat));
      
      // give each group a different time
      offset = offset.Add(TimeSpan.FromMilliseconds( (Group.Letter - 'A') * 10 ));

      foreach (var skater in SkaterAssignments.Select( x => x.Skater ))
      {
        var rr = results.FirstOrDefault(x => x.Race.As<ProgressionRace>().Group.Round == Group.Round && x.Skater == skater);

        // A matching result from the same round is cloned as is; only fabricated results use the
        // place counter and the 100 ms step.
        if (rr != null)
        {
          Results.Add(rr.Clone());
        }
        else
        {
          Results.Add(new RaceResult(skater, this, place++, offset, TimingMethod.Manual));

          offset = offset.Add(TimeSpan.FromMilliseconds(100));
        }
      }
    }

    public override string Name
    {
      get
      {
        if (base.Name == null)
        {
          // A lone heat is named after the group alone; otherwise the heat number and the group's
          // race count are appended.
          if (Group.Races.Count <= 1)
          {
            return Group.ToString();
          }

          return $"{Group} (Heat {Heat} of {Group.Races.Count})";
        }

        return base.Name;

      }
      set => base.Name = value;
    }

    public override string ToString()
    {
      return Name;
    }

    public override void SerializeTo(JsonSerializer json)
    {
      // Values are written under the same keys that Deserialize reads, before the base race data.
      json.Write("NumberOfSkaters", NumberOfSkaters);
      json.Write("Group", Group);
      json.Write( "SkaterAssignments", SkaterAssignments );
      json.Write("Heat", Heat);

      base.SerializeTo(json);
    }

    public override void Deserialize(JsonDeserializer json)
    {
      NumberOfSkaters = json.Read<int>("NumberOfSkaters");
      Group = json.Read<ProgressionGroup>("Group");
      SkaterAssignments = json.Read<List<SkaterAssignment>>("SkaterAssignments");
      Heat = json.Read<int>("Heat");

      base.Deserialize(json);
    }
  }
}
