/*
 * Holds a country's name and abbreviation, both optional, and saves them to JSON under their
 * property names, reading them back under those same keys when loaded.
 */
using OBLAVAN.Tempus.IO;
namespace OBLAVAN.Tempus;

public class Country : ISerializable
{
   public String?             Name                 { get; set; }
   public String?             Abbreviation         { get; set; }

   void ISerializable.SerializeTo
   (
      JsonSerializer          json
   )
   {
      json.Write(nameof(this.Name), this.Name);
      json.Write(nameof(this.Abbreviation), this.Abbreviation);
   }

   void ISerializable.Deserialize
   (
      JsonDeserializer        json
   )
   {
      this.Name                      = json.Read<String?    >(nameof(this.Name));
      this.Abbreviation              = json.Read<String?    >(nameof(this.Abbreviation));
   }
}
