/*
 * Pairs a timing method with a measured duration, giving value equality and a JSON round trip
 * under the keys Method and Time.
 */
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class TimedResult : ISerializable
    {
        public TimingMethod Method { get; set; }
        public TimeSpan Time { get; set; }

        public TimedResult(TimingMethod method, TimeSpan result)
        {
            Method = method;
            Time = result;
        }

        /// <summary>
        /// Builds a new instance from both properties, so later setter calls on the copy leave the
        /// original untouched.
        /// </summary>
        public TimedResult Clone()
        {
            return new TimedResult(Method, Time);
        }

        public override bool Equals(object obj) => Equals(obj as TimedResult);

        /// <summary>
        /// Equal only when both method and time match; a null argument or non-TimedResult object
        /// gives false.
        /// </summary>
        public bool Equals(TimedResult o)
        {
            if (o != null && o.Method.Equals(Method))
                return o.Time.Equals(Time);

            return false;
        }

        /// <summary>
        /// Hashes of both properties are combined, so instances that Equals treats as equal hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Method.GetHashCode() ^ Time.GetHashCode();
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Method", Method);
            json.Write("Time", Time);
        }

        /// <summary>
        /// Reads the same keys SerializeTo writes, so renaming one side breaks loading.
        /// </summary>
        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Method = json.Read<TimingMethod>("Method");
            Time = json.Read<TimeSpan>("Time");
        }
    }
}
