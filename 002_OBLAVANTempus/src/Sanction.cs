/*
 * Pairs a sanction code with the official who issued it. The code is always required at
 * construction, while the official is optional and is null-checked only by the two-argument
 * constructor. Both are serialized under "Code" and "Official".
 */
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class Sanction : ISerializable
    {
        public SanctionCode Code { get; private set; }
        public Official Official { get; private set; }

        public Sanction(SanctionCode code)
        {
            Code = code ?? throw new ArgumentNullException("code");
        }

        public Sanction(SanctionCode code, Official official) : this(code)
        {
            Official = official ?? throw new ArgumentNullException("Official");
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Code", Code);
            json.Write("Official", Official);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Code = json.Read<SanctionCode>("Code");
            Official = json.Read<Official>("Official");
        }
    }
}
