/*
 * Writes ISerializable object graphs as JSON inside the envelope JsonFile writes, for
 * JsonDeserializer to read back. The static entry points open an object, write the header, and put
 * the root object, or an array of roots, under "Content". Each object then writes its own members
 * by calling the public Write overloads on the instance passed to SerializeTo. References numbers
 * each object in the order it is first written, so a repeat is written as a {"__backreference": n}
 * stub that the reader resolves by the same count. Null properties and empty collections are left
 * out by default.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OBLAVAN.Tempus.IO
{
    public class JsonSerializer
    {
        public static void Serialize(ISerializable source, Spin.Pillars.FileSystem.File destination, string? formatName = null, int? version = null, Guid? revision = null)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            // Removing the existing file first means the output is written from empty.
            if (destination.Exists())
                destination.Delete();

            using (var s = destination.OpenWrite())
            using (var w = new StreamWriter(s))
            using (var jw = new JsonTextWriter(w))
            {
                Serialize(source, jw, formatName, version, revision);
            }
        }

        public static string Serialize(ISerializable source, string? formatName = null, int? version = null, Guid? revision = null)

        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            StringBuilder sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            using (var jw = new JsonTextWriter(sw))
            {
                Serialize(source, jw, formatName, version, revision);
            }
            // The using block has closed the writers by this point, so everything written has
            // reached the builder.
            return sb.ToString();
        }

        public static string ToString(IEnumerable<ISerializable> source, string? formatName = null, int? version = null, Guid? revision = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            StringBuilder sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            using (var jw = new JsonTextWriter(sw))
            {
                Serialize(source, jw, formatName, version, revision);
            }
            return sb.ToString();
        }


        private static void Serialize(ISerializable source, JsonTextWriter destination, string? formatName = null, int? version = null, Guid? revision = null)

        {
            destination.WriteStartObject();
            var jf = new JsonFile(formatName, version, revision);
            jf.WriteTo(destination);

            destination.WritePropertyName("Content");
            var serializer = new JsonSerializer(destination);
            // Registers the root as reference 0, matching the reader, which adds the root to its
            // list first. The root gets no "__type" tag, so the reader builds the type it was
            // asked for.
            serializer.WriteStartObject(source);
            source.SerializeTo(serializer);

            serializer.WriteEndObject();
            destination.WriteEndObject();
        }
        private static void Serialize(IEnumerable<ISerializable> source, JsonTextWriter destination, string? formatName = null, int? version = null, Guid? revision = null)

        {
            destination.WriteStartObject();
            var jf = new JsonFile(formatName, version, revision);
            jf.WriteTo(destination);

            destination.WritePropertyName("Content");
            destination.WriteStartArray();
            var serializer = new JsonSerializer(destination);

            foreach (var item in source)
            {
                // Items get ids 0, 1, 2 and so on in order, so an item listed twice is written the
                // second time as a back reference.
                serializer.Write(item, null);
            }

            destination.WriteEndArray();
            destination.WriteEndObject();
        }

        public JsonTextWriter Writer { get; private set; }
        /// <summary>
        /// Maps each written object to its id. Dictionary's default comparer means objects that
        /// compare Equal share one id.
        /// </summary>
        public Dictionary<ISerializable, int> References { get; set; }
        public Dictionary<Type, int> Types { get; set; }

        /// <summary>
        /// Seeds reference 0 with the given object.
        /// </summary>
        private JsonSerializer(JsonTextWriter writer, ISerializable initialReference)
            : this(writer)
        {
            References.Add(initialReference, 0);
        }

        /// <summary>
        /// A property left out for being null reads back as null, since the reader's ReadChild
        /// returns null for a missing name.
        /// </summary>
        public bool OmitNullProperties { get; set; } = true;

        /// <summary>
        /// An empty collection left out reads back through ReadChildren&lt;T&gt; as an empty list,
        /// not null.
        /// </summary>
        public bool OmitEmptyArrays { get; set; } = true;

        private JsonSerializer(JsonTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            Writer = writer;
            Types = new Dictionary<Type, int>();
            References = new Dictionary<ISerializable, int>();
        }
        public void Write(string propertyName, object? o)
        {
            if (OmitNullProperties && o == null)
            {
                return;
            }

            Writer.WritePropertyName(propertyName);
            Writer.WriteValue(o);
        }

        public void Write<T>(string propertyName, T[] items)
        {
            Write<T>(propertyName, items as IEnumerable<T>);
        }

        public void Write<T>(string propertyName, IEnumerable<T> items)
        {
            // Interfaces count as abstract, so collections declared with an interface or abstract
            // element type tag each element with its runtime FullName.
            if (typeof(ISerializable).IsAssignableFrom(typeof(T)))
            {
                WriteChildren(propertyName, items?.Cast<ISerializable>(), typeof(T).IsAbstract);
            }
            else WriteValues(propertyName, items);
        }

        private void WriteChildren<T>(string propertyName, IEnumerable<T> items, bool includeTypeInfo)
             where T : ISerializable

        {
            if (OmitNullProperties && items == null)
            {
                return;
            }

            if (OmitEmptyArrays && items != null && !items.Any())
            {
                return;
            }

            Writer.WritePropertyName(propertyName);
            // Reached only when OmitNullProperties is off; the property is then written as JSON
            // null.
            if (items == null)
            {
                Writer.WriteNull();
                return;
            }

            Writer.WriteStartArray();
            // Null elements are written as JSON null by Write, and repeated elements become back
            // references.
            if (includeTypeInfo)
            {
                foreach (var item in items.Cast<ISerializable>())
                {
                    Write(item, item.GetType().FullName);
                }
            }
            else
            {
                foreach (var item in items.Cast<ISerializable>())
                {
                    Write(item, null);
                }
            }
            Writer.WriteEndArray();
        }

        public void WriteValues<T>(string propertyName, IEnumerable<T> items)
        {
            if (OmitNullProperties && items == null)
            {
                return;
            }

            // The list is built once, so the emptiness test and the loop enumerate the source only
            // a single time.
            var ul = items != null ? items.ToList() : null;

            if (OmitEmptyArrays && ul != null && !ul.Any())
            {
                return;
            }

            Writer.WritePropertyName(propertyName);
            if (ul == null)
            {
                Writer.WriteNull();
                return;
            }


            Writer.WriteStartArray();

            foreach (var item in ul)
            {
                Writer.WriteValue(item);
            }

            Writer.WriteEndArray();
        }

        /// <summary>
        /// Without this overload, a string argument would bind to Write&lt;char&gt;(string,
        /// IEnumerable&lt;char&gt;) and be written as an array of characters.
        /// </summary>
        public void Write(string propertyName, string? o)
        {
            if (OmitNullProperties && o == null)
            {
                return;
            }

            Writer.WritePropertyName(propertyName);
            Writer.WriteValue(o);
        }

        /// <summary>
        /// Returns false when the property is left out or a full object is written, and true only
        /// when a back reference is written.
        /// </summary>
        public bool Write<T>(string propertyName, T? item)
            where T : ISerializable
        {
            if (OmitNullProperties && item == null)
            {
                return false;
            }

            Writer.WritePropertyName(propertyName);
            // For an abstract declared type, the tag written is the runtime type's name, which the
            // reader creates in its place.
            if (typeof(T).IsAbstract)
            {
                return Write(item, item?.GetType().FullName);

            }

            return Write(item, null);
        }

        public bool Write<TKey, TValue>(string propertyName, IDictionary<TKey, TValue>? items)
            where TKey : notnull
        {
            if (OmitNullProperties && items == null)
            {
                return false;
            }

            if (OmitEmptyArrays && items?.Count == 0)
            {
                return false;
            }

            Writer.WritePropertyName(propertyName);
            if (items == null)
            {
                Writer.WriteNull();
                return false;
            }

            Writer.WriteStartObject();
            // Keys and Values go through the collection overload, so ISerializable keys or values
            // are written as objects and plain ones as values; the reader pairs them by position.
            Write("Keys", items.Keys);
            Write("Values", items.Values);
            Writer.WriteEndObject();
            return true;
        }

        private bool Write<T>(T? o, string? type)
             where T : ISerializable
        {
            if (o == null)
            {
                Writer.WriteNull();
                return false;
            }

            // An object seen before is written as {"__backreference": id}, for example id 0 for
            // the root.
            if (References.TryGetValue(o, out int id))
            {
                Writer.WriteStartObject();
                Writer.WritePropertyName("__backreference");
                Writer.WriteValue(id);
                Writer.WriteEndObject();
                return true;
            }

            // The object is registered before its members are written, so a member that points
            // back to o, as in a cycle, becomes a back reference instead of endless recursion.
            References.Add(o, References.Count);

            WriteStartObject(o);
            if (type != null)
            {
                Writer.WritePropertyName("__type");
                Writer.WriteValue(type);
            }
            o.SerializeTo(this);
            WriteEndObject();
            return false;
        }

        public void WriteStartObject(object source)
        {
            Writer.WriteStartObject();
        }
        /// <summary>
        /// Assigns the next id only to an object not yet registered, so calling it after Write(o,
        /// type) adds nothing.
        /// </summary>
        public void WriteStartObject(ISerializable source)
        {
            if (!References.ContainsKey(source))
                References.Add(source, References.Count);
            Writer.WriteStartObject();
        }

        public void WriteEndObject()
        {
            Writer.WriteEndObject();
        }
    }
}
