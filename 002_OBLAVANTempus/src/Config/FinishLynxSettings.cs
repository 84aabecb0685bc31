/*
 * Keeps FinishLynx file locations and three generation and processing switches, writing and
 * reading all six under their property names.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config;

public class FinishLynxSettings : ISerializable
{
    public string Directory { get; set; }
    public string FileName { get; set; }
    public string ResultAuditFileName { get; set; }
    /// <summary>
    /// The three switches default to true for a new object; Deserialize replaces them with whatever
    /// the JSON holds.
    /// </summary>
    public bool GenerateSkaterFile { get; set; } = true;
    public bool GenerateScheduleFile { get; set; } = true;
    public bool ProcessResultsOnArrival { get; set; } = true;

    public void SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(Directory), Directory);
        json.Write(nameof(FileName), FileName);
        json.Write(nameof(ResultAuditFileName), ResultAuditFileName);
        json.Write(nameof(GenerateSkaterFile), GenerateSkaterFile);
        json.Write(nameof(GenerateScheduleFile), GenerateScheduleFile);
        json.Write(nameof(ProcessResultsOnArrival), ProcessResultsOnArrival);
    }
    public void Deserialize(JsonDeserializer json)
    {
        // Keys must match those written in SerializeTo. Both use nameof, so renaming a property
        // changes the stored key.
        this.Directory = json.Read<string>(nameof(Directory));
        this.FileName = json.Read<string>(nameof(FileName));
        this.ResultAuditFileName = json.Read<string>(nameof(ResultAuditFileName));
        this.GenerateSkaterFile = json.Read<bool>(nameof(GenerateSkaterFile));
        this.GenerateScheduleFile = json.Read<bool>(nameof(GenerateScheduleFile));
        this.ProcessResultsOnArrival = json.Read<bool>(nameof(ProcessResultsOnArrival));
    }
}
