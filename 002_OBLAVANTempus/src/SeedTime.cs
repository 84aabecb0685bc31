/*
 * Records a skater's time over a given distance. The values are fixed at construction and changed
 * afterwards only by Deserialize, which reads back the "Skater", "Distance" and "Time" values that
 * SerializeTo writes. No arguments are checked, so a null skater is stored as given.
 */
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class SeedTime : ISerializable
    {
        public Skater Skater { get; private set; }
        public int Distance { get; private set; }
        public TimeSpan Time { get; private set; }

        public SeedTime(Skater skater, int distance, TimeSpan time)
        {
            Skater = skater;
            Distance = distance;
            Time = time;
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Skater", Skater);
            json.Write("Distance", Distance);
            json.Write("Time", Time);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Skater = json.Read<Skater>("Skater");
            Distance = json.Read<int>("Distance");
            Time = json.Read<TimeSpan>("Time");
        }
    }
}
