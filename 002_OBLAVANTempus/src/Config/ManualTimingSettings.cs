/*
 * Holds one timing offset, stored under the key Offset, which is 200 milliseconds unless the JSON
 * supplies another value.
 */
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config;

public class ManualTimingSettings : ISerializable
{
    public TimeSpan Offset { get; set; } = TimeSpan.FromMilliseconds(200);

    public void SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(Offset), Offset);
    }

    public void Deserialize(JsonDeserializer json)
    {
        Offset = json.Read<TimeSpan>(nameof(Offset));
    }
}
