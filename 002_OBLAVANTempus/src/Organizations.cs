/*
 * Builds a list of organizations from the JSON array a file holds under the name Organizations.
 * Each element that is a JSON object goes through Organization.Parse, and other elements are
 * skipped. Lookups try the name, then the abbreviation, then the three-letter code, with exact
 * case-sensitive matching. FindOrCreate adds a new organization of unspecified type when nothing
 * matches.
 */
using Newtonsoft.Json.Linq;
using Spin.Pillars;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OBLAVAN.Tempus.IO;
using File = Spin.Pillars.FileSystem.File;

namespace OBLAVAN.Tempus
{
    public class Organizations : List<Organization>
    {
        public static async Task<Organizations> LoadAsync(File file)
        {
            var array = await JsonFile.LoadAsync<JArray>(file, nameof(Organizations));
            return Parse(array);
        }

        public static Organizations Load(File file)
        {
            var array = JsonFile.Load<JArray>(file, nameof(Organizations));
            return Parse(array);
        }

        public static Organizations Parse(JArray source)
        {
            return new Organizations(source.OfType<JObject>().Select(x => Organization.Parse(x)));
        }

        /// <summary>
        /// Throws if no organization has exactly this abbreviation.
        /// </summary>
        public Organization USSpeedskating => this.First(x => x.Abbreviation == "OBLAVAN");

        public Organizations()
        {
        }

        public Organizations(IEnumerable<Organization> source) : base(source)
        {
        }

        public Organization FindOrDefault(string text)
        {
            return
                this.FirstOrDefault(x => x.Name == text) ??
                this.FirstOrDefault(x => x.Abbreviation == text) ??
                this.FirstOrDefault(x => x.Abbreviation3 == text);
        }

        /// <summary>
        /// Returns true when an existing organization matched. It returns false after adding a new
        /// one named by the text, which takes the next ID from the counter shared by all
        /// organizations.
        /// </summary>
        public bool FindOrCreate(string text, out Organization organization)
        {
            organization = FindOrDefault(text);

            if (organization != null)
            {
                return true;
            }

            organization = new Organization(text, OrganizationType.Unspecified);
            Add(organization);

            return false;
        }
    }
}
