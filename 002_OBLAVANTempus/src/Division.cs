/*
 * Describes racing divisions by name, gender and an inclusive age range, plus a Divisions list
 * that looks them up or adds them. A division finds its skaters by scanning its competition's
 * skaters for ones whose RacingDivision is this exact object, so its skater list follows
 * reassignments. Divisions matches by name with an exact gender first, then falls back to a mixed
 * division of that name.
 */
using OBLAVAN.Tempus.Formats.Progression;
namespace OBLAVAN.Tempus;

public class Division : ISerializable
{
   public           String?     Name
   {
      get;
      set;
   }

   public           Gender      Gender
   {
      get;
      set;
   }

   public           Int32?      MinimumAge
   {
      get;
      set;
   }

   public           Int32?      MaximumAge
   {
      get;
      set;
   }

   /// <summary>
   /// Example: "Boys" gives "Boys'" and "Girl" gives "Girl's".
   /// </summary>
   public           String?     PossessiveName
   {
      get => this.Name!.EndsWith('s')
         ? this.Name + "'"
         : this.Name + "'s";
   }

   public           Competition Competition
   {
      get;
      private set;
   }

   public           IList<String> GroupNames
   {
      get;
      private set;
   }

   /// <summary>
   /// Matches by reference, so a separate division with the same name and gender (see IsSame) does
   /// not collect these skaters.
   /// </summary>
   public           IEnumerable<Skater> Skaters
   {
      get => this.Competition.Skaters.Where(x => ReferenceEquals(x.RacingDivision, this));
   }

   /// <summary>
   /// Re-scans all of the competition's skaters on each read.
   /// </summary>
   public           Int32      SkaterCount
   {
      get => this.Skaters.Count();
   }

   public Division
   (
      Competition competition
   )
   {
      this.Competition = competition;
   }

   public Division
   (
      Competition competition,
      String name
   )
   : this(competition)
   {
      this.Name = name;
   }

   /// <summary>
   /// Compares name and gender only; ages and group names are ignored.
   /// </summary>
   public Boolean IsSame
   (
      Division                   division
   )
   {
      return this.Name == division.Name
          && this.Gender == division.Gender;
   }

   /// <summary>
   /// Mixed accepts any gender, a null age bound leaves that side open, and both bounds are
   /// inclusive. Example: with MinimumAge 10 and MaximumAge 12, skaters aged 10 through 12 qualify
   /// and one aged 13 does not.
   /// </summary>
   public Boolean IsEligible
   (
      Skater                     skater
   )
   {
      if ((this.Gender == Gender.Mixed || skater.Gender == this.Gender)
         && (this.MinimumAge == null || skater.SkaterAge >= this.MinimumAge)
         && (this.MaximumAge == null || skater.SkaterAge <= this.MaximumAge))
      {
         return true;
      }

      return false;
   }

   public override String ToString()
   {
      return this.Name!;
   }

   void ISerializable.SerializeTo
   (
      JsonSerializer          json
   )
   {
      json.Write(nameof(this.Name), this.Name);
      json.Write(nameof(this.Gender), this.Gender);
      json.Write(nameof(this.MinimumAge), this.MinimumAge);
      json.Write(nameof(this.MaximumAge), this.MaximumAge);
      json.Write(nameof(this.Competition), this.Competition);
      json.Write(nameof(this.GroupNames), this.GroupNames);
   }

   void ISerializable.Deserialize
   (
      JsonDeserializer        json
   )
   {
      this.Name                       = json.Read<String? >(nameof(this.Name));
      this.Gender                     = json.Read<Gender         >(nameof(this.Gender));
      this.MinimumAge                 = json.Read<Int32?         >(nameof(this.MinimumAge));
      this.MaximumAge                 = json.Read<Int32?         >(nameof(this.MaximumAge));
      this.Competition                = json.Read<Competition    >(nameof(this.Competition));
      this.GroupNames                 = json.Read<String[]       >(nameof(this.GroupNames));

      // A saved minimum age of 0 is treated as no lower bound.
      if (this.MinimumAge == 0)
         this.MinimumAge = null;
   }
}

public class Divisions : List<Division>
{
   public Competition         Competition          { get; }

   /// <summary>
   /// With a known gender, an exact name and gender match wins, then a mixed division of that name;
   /// with Unspecified, the first division of that name in any gender is returned.
   /// </summary>
   public Division? FindOrDefault(String text, Gender gender)
   {
      if (gender != Gender.Unspecified)
         return this.FirstOrDefault(x => x.Name == text && x.Gender == gender)
             ?? this.FirstOrDefault(x => x.Name == text && x.Gender == Gender.Mixed);

      return this.FirstOrDefault(x => x.Name == text);
   }

   public Divisions
   (
      Competition                 competition
   )
   {
      this.Competition              = competition;
   }

   public Divisions
   (
      Competition                 competition,
      IEnumerable<Division>       source
   )
   :base(source)
   {
      this.Competition              = competition;
   }

   /// <summary>
   /// SingleOrDefault throws InvalidOperationException when two divisions share the name, such as
   /// one name used for two genders.
   /// </summary>
   public Division? this[String name]
   {
      get => this.SingleOrDefault(x => x.Name == name);
   }

   /// <summary>
   /// Returns true when an existing division matched and false when a new one was made; either way
   /// division is set. A created division takes the gender only when it is not Unspecified and is
   /// appended to this list.
   /// </summary>
   public Boolean FindOrCreate
   (
      String                      text,
      Gender                      gender,
      [MaybeNullWhen(false)] out Division division
   )
   {
      division = this.FindOrDefault(text, gender);

      if (division != null)
         return true;

      division       = new Division(this.Competition, text);

      if (gender != Gender.Unspecified)
         division.Gender = gender;

      this.Add(division);
      return false;
   }
}
