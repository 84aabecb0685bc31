/*
 * Holds the chosen timing method together with the manual and FinishLynx timing settings, which
 * the project's serializer writes and reads.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config
{
    public class TimingSettings : ISerializable
    {
        public TimingMethod Method { get; set; }

        public ManualTimingSettings ManualTiming { get; set; } = new ManualTimingSettings ();
        public FinishLynxSettings FinishLynx { get; set; } = new FinishLynxSettings ();

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Method), Method);
            json.Write(nameof(ManualTiming), ManualTiming);
            json.Write(nameof(FinishLynx), FinishLynx);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            this.Method = json.Read<TimingMethod> (nameof (Method));
            this.ManualTiming = json.Read<ManualTimingSettings>(nameof(ManualTiming));
            this.FinishLynx = json.Read<FinishLynxSettings>(nameof(FinishLynx));

            // A null read result for either sub-settings object is replaced with a fresh default.
            // This keeps both non-null after reading, as the property initializers do.
            if (ManualTiming == null)
            {
                ManualTiming = new ManualTimingSettings();
            }
            if(this.FinishLynx == null)
            {
                this.FinishLynx = new FinishLynxSettings();
            }
        }
    }
}
