/*
 * Holds one skating competition: its registration settings, skaters, officials, race formats,
 * divisions, rules and timing, and moves it in and out of two forms. JSON saves go through
 * SerializeTo and come back through Deserialize, which rebuilds divisions and rules around this
 * instance, reranks skaters and repairs files written before version 4. Excel import builds a new
 * instance from preset defaults, then Import reads an events sheet, then a skater sheet, then
 * generates rounds and numbers races, in that order. Events and Races are not stored; they are
 * walked from Formats on every access, so renumbering edits the races inside the formats directly.
 */
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;

using OBLAVAN.FinishLynx;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.IO.Excel;
using OBLAVAN.Tempus.IO.Excel.Finals;
using OBLAVAN.Tempus.Metrics;
namespace OBLAVAN.Tempus;

public class Competition : ISerializable, IInheritable<Rules>
{
   /// <summary>
   /// Written into every saved file; Deserialize compares the file's version against 4 to decide
   /// whether older progression rounds need repairing.
   /// </summary>
   public const Int32 SERIALIZATION_VERSION = 5;

   /// <summary>
   /// Candidate skater sheet names, tried in this order; the first one the workbook contains is
   /// used.
   /// </summary>
   private static String[] IMPORT_SKATER_SHEET_NAMES = {
      "Skater List - Tempus", "Skaters", "SkaterList", "Skater List"
   };
   /// <summary>
   /// Candidate names for the events sheet, tried in order like the skater names; a workbook
   /// without any of them imports no events.
   /// </summary>
   private static String[] IMPORT_RESULTS_EVENT_NAMES = {
      "Events", "EventList", "Event List"
   };

   /// <summary>
   /// Loads presets from the defaults directory and wraps them in a fresh competition with no
   /// skaters or formats.
   /// </summary>
   public static async Task<Competition> CreateAsync
   (
      Directory defaults
   )
      => new(await Presets.LoadAsync(defaults));

   public static Competition Create(Directory defaults)
      => new(Presets.Load(defaults));

   /// <summary>
   /// Opens the file, imports its sheets into a competition built from the defaults, and disposes
   /// the stream once the import has finished.
   /// </summary>
   public static async Task<Competition> LoadXmlAsync
   (
      File                        source,
      Directory                   defaults,
      SheetTypes                  sheets = SheetTypes.All)
   {
      using var stream = await source.OpenReadAsync();
      return await ImportFromExcelAsync
         (
            stream,
            defaults,
            sheets
         );
   }

   /// <summary>
   /// Synchronous counterpart of the file import; the stream stays open only for the duration of
   /// the import.
   /// </summary>
   public static Competition ImportFromExcel
   (
      File                        source,
      Directory                   defaults,
      SheetTypes                  sheets = SheetTypes.All)
   {
      using var stream = source.OpenRead();
      return LoadXml
      (
         stream,
         defaults,
         sheets
      );
   }

   /// <summary>
   /// Presets are loaded asynchronously, but the workbook parse itself runs synchronously; the
   /// stream is not closed here, so the caller keeps ownership of it.
   /// </summary>
   public static async Task<Competition> ImportFromExcelAsync
   (
      Stream                      stream,
      Directory                   defaults,
      SheetTypes                  sheets = SheetTypes.All)
   {
      var output = await CreateAsync(defaults);
      output.Import(stream, sheets);

      return output;
   }

   /// <summary>
   /// Builds a competition from defaults and fills it from the workbook in the stream; the caller
   /// keeps ownership of the stream.
   /// </summary>
   public static Competition LoadXml
   (
      Stream                      stream,
      Directory                   defaults,
      SheetTypes                  sheets = SheetTypes.All)
   {
      var output = Create(defaults);
      output.Import(stream, sheets);

      return output;
   }

   /// <summary>
   /// Restores a competition written by SerializeToJson; parsing runs ISerializable.Deserialize
   /// below.
   /// </summary>
   public static Competition Load(Stream s)
      => JsonDeserializer.Parse<Competition>(s);

   public static Competition Load(String s)
      => JsonDeserializer.Parse<Competition>(s);

   /// <summary>
   /// Reads the whole file as text before parsing.
   /// </summary>
   public static Competition Load(File file)
      => Load(file.ReadAllText());

   public static async Task<Competition> LoadAsync(File file)
      => Load(await file.ReadAllTextAsync());

   private static Boolean TryOpenWorkbook
   (
      File                               file,
      out Workbook                       workbook,
      out DocumentFormat.OpenXml.Spreadsheet.SheetData? divisions,
      out DocumentFormat.OpenXml.Spreadsheet.SheetData? skaters
   )
   {
      workbook = new(file, writable: true);
      divisions = workbook.FindSheet("Divisions");
      skaters = workbook.FindSheet("Skaters");

      return divisions != null
          && skaters != null;
   }

   public           Guid                         ID                          { get; set; }
   public           String?                      Name                        { get; set; }
   public           Organization?                Organization                { get; set; }
   public           Venue?                       Venue                       { get; set; }
   public           Int32?                       MaxSkaters                  { get; set; }
   public           Boolean                      HasMinimumTime              { get; set; }
   public           TimeSpan?                    MinimumTime                 { get; set; }
   public           Int32?                       DistanceForMinimumTime      { get; set; }
   public           Int32?                       MinimumAge                  { get; set; }
   public           List<Organization>           RequiredAffiliations        { get; set; } = new();
   public           Boolean                      IsValidOBLAVANMembershipRequired { get; set; }
   /// <summary>
   /// True once any race in any format is marked raced; recomputed on every read.
   /// </summary>
   public           Boolean                      HasStarted
   {
      get => Formats.SelectMany(x => x.Races).Any(x => x.IsRaced);
   }

   public List<Int32>                            SeedTimes                   { get; set; } = new();
   public RegistrationStatus                     Status                      { get; set; }
   public DateTime?                              RegistrationPublishDate     { get; set; }
   public DateTime?                              RegistrationOpenDate        { get; set; }
   public DateTime?                              RegistrationCloseDate       { get; set; }
   public DateTime?                              CompetitionStartDate        { get; set; }
   public DateTime?                              CompetitionEndDate          { get; set; }
   public Decimal?                               RegistrationFee             { get; set; }
   public List<Skater>                           Skaters                     { get; private set; } = new();
   public List<Official>                         Officials                   { get; private set; } = new();

   public List<Format>                           Formats                     { get; private set; } = new();
   /// <summary>
   /// Owned by this competition: created empty in the constructor and rebuilt from the saved list
   /// on load.
   /// </summary>
   public Divisions                              Divisions                   { get; private set; }
   /// <summary>
   /// Evaluated lazily on each access, so an event added to a format shows up here immediately.
   /// </summary>
   public IEnumerable<Event>                     Events                      { get => this.Formats.SelectMany(x => x.Events); }
   public IEnumerable<Race>                      Races                       { get => this.Events.SelectMany(x => x.Races); }
   public String?                                ReportAuditDirectory        { get; set; }
   public String?                                ReportPublishDirectory      { get; set; }
   public String?                                ResultsAuditLog             { get; set; }
   public Boolean                                PublishToLiveResults        { get; set; }
   /// <summary>
   /// Only the override part of this value is saved; see SerializeTo.
   /// </summary>
   public InheritedValue<Rules>                  Rules                       { get; set; }
   public Presets                                Presets                     { get; private set; }
   public TimingSettings                         Timing                      { get; private set; } = new();

   /// <summary>
   /// Presets must not be null; every collection starts empty and Divisions is given this instance
   /// as its owner.
   /// </summary>
   public Competition
   (
      Presets                     presets
   )
   {
      if (presets == null)
         throw new ArgumentNullException(nameof(presets));

      this.Timing       = new();
      this.Presets      = presets;
      this.Rules        = new();
      this.Divisions    = new(this);
   }

   /// <summary>
   /// Gives every event whose Number is 0 the count of already numbered events plus one. With
   /// reset, all events are cleared first, so they are renumbered 1, 2, 3 in enumeration order.
   /// Example: events numbered 1 and 2 plus two at 0 become 3 and then 4.
   /// </summary>
   public void RenumberEvents
   (
      Boolean                     reset = false
   )
   {
      if (reset)
      {
         foreach (var x in this.Events)
            x.Number = 0;
      }

      // The Where filter is evaluated lazily, so each newly numbered event is already counted when
      // the next unnumbered event is assigned.
      foreach (var x in this.Events.Where(x => x.Number == 0))
         x.Number = this.Events.Count(x => x.Number != 0) + 1;
   }

   /// <summary>
   /// Numbers unnumbered progression races as their event number times 100 plus their position
   /// within the event. Reset clears races of every kind, but only progression races get new
   /// numbers.
   /// </summary>
   public void RenumberRaces
   (
      Boolean                     reset = false
   )
   {
      if (reset)
      {
         foreach (var x in this.Races)
            x.Number = 0;
      }

      // Higher group letters are numbered first and heats ascend within a group, so this sort
      // decides which race gets the lowest number in its event.
      foreach (var x in this.Races.OfType<Formats.Progression.ProgressionRace>()
        .Where(x => x.Number == 0)
        .OrderByDescending(x => x.Group.Letter)
        .ThenBy(x => x.Heat))
      {
         // Example: event 3 with no numbered races gives 301, then 302 for its next race, because
         // the count of numbered races in that event grows by one after each assignment.
         x.Number = (x.Event.Number * 100) + x.Event.Races.Count(x => x.Number != 0) + 1;
      }
   }

   /// <summary>
   /// Both stream and file overloads open the workbook and hand it to the Workbook overload.
   /// </summary>
   public void Import
   (
      File                        file,
      SheetTypes                  sheets = SheetTypes.All
   )
      => Import(Workbook.Open(file, false), sheets);

   public void Import
   (
      Stream                      stream,
      SheetTypes                  sheets = SheetTypes.All
   )
      => Import(Workbook.Open(stream, false), sheets);

   /// <summary>
   /// Reads the selected sheets into this competition. The events sheet is parsed before the
   /// skaters, rounds are generated only after the skater sheet is parsed, and races are numbered
   /// last, so RenumberRaces sees every generated race.
   /// </summary>
   public void Import
   (
      Workbook                    workbook,
      SheetTypes                  sheets = SheetTypes.All
   )
   {
      // Null when the Events flag is not set or no events sheet name matches; the later
      // null-conditional calls then skip all event work.
      var                         eventSource = sheets.HasFlag(SheetTypes.Events)
         && TryFindSheet(workbook, IMPORT_RESULTS_EVENT_NAMES, out var eventSheet)
            ? new EventDataSheet
            (
               this,
               workbook,
               eventSheet!
            ) : null;

      eventSource?.Parse();

      if (sheets.HasFlag(SheetTypes.Divisions)
         && TryFindSheet(workbook, IMPORT_SKATER_SHEET_NAMES, out var skaterSheet))
      {
         var                      skaterSource = new SkaterDataSheet
         (
            this,
            workbook,
            skaterSheet!
         );

         skaterSource.Parse();
      }
      else
      {
         // Reached both when the Divisions flag is absent and when no skater sheet name matches,
         // so an import completes only with that flag and a skater sheet.
         throw new Exception("Unable to find the skaters sheet");
      }

      eventSource?.GenerateRounds();
      this.RenumberRaces();
   }

   /// <summary>
   /// Tries each name in order and returns the first sheet found; with no match, sheet is set to
   /// null and false is returned.
   /// </summary>
   private bool TryFindSheet(Workbook wb, IEnumerable<String> names, out DocumentFormat.OpenXml.Spreadsheet.SheetData? sheet)
   {
      foreach (var x in names)
      {
         if (wb.TryFindSheet(x, out sheet))
            return true;
      }

      sheet = null;
      return false;
   }

   public void Save
   (
      String                      filePath
   )
      => this.Save((File)OsFile.Parse(filePath));

   /// <summary>
   /// Serializes with a fresh revision unless one is given and writes the text to the file.
   /// </summary>
   public void Save
   (
      File                        file,
      Guid?                       revision = null
   )
      => file.Write(SerializeToJson(revision), true);

   InheritedValue<Rules> IInheritable<Rules>.Value
      => this.Rules;

   /// <summary>
   /// Each call without a revision stamps a new random revision, so two saves of unchanged data
   /// still differ in that field.
   /// </summary>
   public String SerializeToJson
   (
      Guid?                       revision = null
   )
      => JsonSerializer.Serialize
      (
         this,
         version: SERIALIZATION_VERSION,
         revision: revision ?? Guid.NewGuid()
      );

   /// <summary>
   /// Writes properties by name; Deserialize reads the same names, so a key renamed here must be
   /// renamed there too. Rules stores only its override value, so inherited rules are not written
   /// into the file.
   /// </summary>
   void ISerializable.SerializeTo
   (
      JsonSerializer          json
   )
   {
      json.Write(nameof(ID), this.ID);
      json.Write(nameof(this.Name), this.Name);
      json.Write(nameof(Organization), this.Organization);
      json.Write(nameof(Venue), this.Venue);
      json.Write(nameof(this.MaxSkaters), this.MaxSkaters);
      json.Write(nameof(this.HasMinimumTime), this.HasMinimumTime);
      json.Write(nameof(this.MinimumTime), this.MinimumTime);
      json.Write(nameof(this.DistanceForMinimumTime), this.DistanceForMinimumTime);
      json.Write(nameof(this.MinimumAge), this.MinimumAge);
      json.Write(nameof(this.RequiredAffiliations), this.RequiredAffiliations);
      json.Write(nameof(this.IsValidOBLAVANMembershipRequired), this.IsValidOBLAVANMembershipRequired);
      // A null list is written as an empty array.
      json.Write(nameof(this.SeedTimes), this.SeedTimes?.ToArray() ?? Array.Empty<Int32>());
      json.Write(nameof(this.Status), this.Status);
      json.Write(nameof(this.RegistrationPublishDate), this.RegistrationPublishDate);
      json.Write(nameof(this.RegistrationOpenDate), this.RegistrationOpenDate);
      json.Write(nameof(this.RegistrationCloseDate), this.RegistrationCloseDate);
      json.Write(nameof(this.CompetitionStartDate), this.CompetitionStartDate);
      json.Write(nameof(this.CompetitionEndDate), this.CompetitionEndDate);
      json.Write(nameof(this.RegistrationFee), this.RegistrationFee);
      json.Write(nameof(this.Skaters), this.Skaters);
      json.Write(nameof(this.Officials), this.Officials);
      json.Write(nameof(this.Formats), this.Formats);
      json.Write(nameof(this.Divisions), this.Divisions);
      json.Write(nameof(this.ReportAuditDirectory), this.ReportAuditDirectory);
      json.Write(nameof(this.ReportPublishDirectory), this.ReportPublishDirectory);
      json.Write(nameof(this.ResultsAuditLog), this.ResultsAuditLog);
      json.Write(nameof(this.PublishToLiveResults), this.PublishToLiveResults);
      json.Write(nameof(Rules), this.Rules.OverrideValue);
      json.Write(nameof(Timing), this.Timing);
      json.Write(nameof(Presets), this.Presets);
   }

   /// <summary>
   /// Restores fields under the names SerializeTo wrote, then derives the state that depends on
   /// them; a missing ID is replaced by a new Guid.
   /// </summary>
   void ISerializable.Deserialize
   (
      JsonDeserializer        json
   )
   {
      this.ID                         = json.Read<Guid?    >(nameof(this.ID)) ?? Guid.NewGuid();
      this.Name                       = json.Read<String?  >(nameof(this.Name));
      this.Organization               = json.Read<Organization?>(nameof(Organization));
      this.Venue                      = json.Read<Venue?         >(nameof(Venue));
      this.MaxSkaters                 = json.Read<Int32?         >(nameof(this.MaxSkaters));
      this.HasMinimumTime             = json.Read<Boolean        >(nameof(this.HasMinimumTime));
      this.MinimumTime                = json.Read<TimeSpan?      >(nameof(this.MinimumTime));
      this.DistanceForMinimumTime     = json.Read<Int32?         >(nameof(this.DistanceForMinimumTime));
      this.MinimumAge                 = json.Read<Int32?         >(nameof(this.MinimumAge));
      this.RequiredAffiliations       = json.Read<List<Organization>>(nameof(this.RequiredAffiliations));
      this.IsValidOBLAVANMembershipRequired = json.Read<Boolean         >(nameof(this.IsValidOBLAVANMembershipRequired));
      this.SeedTimes                  = json.Read<Int32[]        >(nameof(this.SeedTimes))?.ToList();
      this.Status                     = json.Read<RegistrationStatus>(nameof(this.Status));
      this.RegistrationPublishDate    = json.Read<DateTime?      >(nameof(this.RegistrationPublishDate));
      this.RegistrationOpenDate       = json.Read<DateTime?      >(nameof(this.RegistrationOpenDate));
      this.RegistrationCloseDate      = json.Read<DateTime?      >(nameof(this.RegistrationCloseDate));
      this.CompetitionStartDate       = json.Read<DateTime?      >(nameof(this.CompetitionStartDate));
      this.CompetitionEndDate         = json.Read<DateTime?      >(nameof(this.CompetitionEndDate));
      this.RegistrationFee            = json.Read<Decimal?       >(nameof(this.RegistrationFee));
      this.Skaters                    = json.Read<List<Skater>   >(nameof(this.Skaters));
      this.Officials                  = json.Read<List<Official> >(nameof(this.Officials));
      // Formats are always read as progression formats and then cast to the base list.
      this.Formats                    = json.Read<List<Formats.Progression.ProgressionFormat>>(nameof(this.Formats)).Cast<Format>().ToList();
      // Divisions are rebuilt with this instance as owner, wrapping the saved division list.
      this.Divisions                  = new(this, json.Read<IEnumerable<Division>>(nameof(this.Divisions)));
      this.ReportAuditDirectory       = json.Read<String?        >(nameof(this.ReportAuditDirectory));
      this.ReportPublishDirectory     = json.Read<String?        >(nameof(this.ReportPublishDirectory));
      this.ResultsAuditLog            = json.Read<String?        >(nameof(this.ResultsAuditLog));
      this.PublishToLiveResults       = json.Read<Boolean        >(nameof(this.PublishToLiveResults));
      // Wraps the saved override rules back into an InheritedValue, mirroring what SerializeTo
      // wrote.
      this.Rules                      = new(json.Read<Rules?>(nameof(Rules)));
      this.Timing                     = json.Read<TimingSettings >(nameof(Timing));
      this.Presets                    = json.Read<Presets?>(nameof(Presets));

      // Recomputes skater rankings from the loaded events and formats once every field is in
      // place.
      this.RankSkaters();

      // Files older than version 4 get each progression round repaired and every direct qualifier,
      // extra qualifier, lane position and seeding metric set to aggregate by its last value.
      if (json.Version < 4)
      {
         foreach (var e in this.Events.OfType<Formats.Progression.ProgressionRound>())
         {
            e.RepairV3();

            foreach (var q in e.Settings.DirectQualifiers)
               q.Aggregate = MetricAggregate.Last;

            foreach (var q in e.Settings.ExtraQualifiers)
               q.Aggregate = MetricAggregate.Last;

            foreach (var q in e.Settings.LanePosition)
               q.Aggregate = MetricAggregate.Last;

            foreach (var q in e.Settings.Seeding)
               q.Aggregate = MetricAggregate.Last;
         }
      }
   }

   /// <summary>
   /// First ranks skaters for each distinct distance used by progression rounds without updating
   /// divisions, so a distance shared by several rounds is ranked once; then ranks every division
   /// of every progression format with no distance filter.
   /// </summary>
   public void RankSkaters()
   {
      foreach (var distance in this.Events.OfType<Formats.Progression.ProgressionRound>().Select(x => x.Distance)
         .Distinct())
         distance.RankSkaters(updateDivision: false);

      foreach (var division in this.Formats.OfType<Formats.Progression.ProgressionFormat>().SelectMany(x => x.Divisions))
         division.RankSkaters(distance: null);
   }
}
