/*
 * Base for a competition format that lists its events. Races flattens every event's races in event
 * order unless a subclass overrides it, and subclasses supply their own JSON reading and writing.
 */
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public abstract class Format : ISerializable
    {
        public Competition Competition { get; protected set; }

        public virtual IEnumerable<Race> Races => Events.SelectMany(x => x.Races);

        public abstract IEnumerable<Event> Events { get; }

        public Format(Competition competition)
        {
            Competition = competition;
        }

        public abstract void SerializeTo(JsonSerializer json);

        public abstract void Deserialize(JsonDeserializer json);
    }
}
