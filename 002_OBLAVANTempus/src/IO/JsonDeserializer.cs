/*
 * Rebuilds ISerializable object graphs from the JSON envelope that JsonFile describes and
 * JsonSerializer writes. The static Load, Parse and ParseArray entry points check the header's
 * content type and then pass the Content token to Deserialize. Deserialize creates each object
 * without running a constructor and lets the object pull its own members through the public Read
 * and ReadChildren methods. Those methods look names up in _context, the object currently being
 * read, which Deserialize swaps in and restores with _stack around each nested object. Every
 * created object is appended to References, so {"__backreference": n} resolves to the nth object
 * created, and a "__type" tag selects a subtype of the expected type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace OBLAVAN.Tempus.IO
{
    public class JsonDeserializer
    {
        /// <summary>
        /// The object the Read methods look names up in. After construction it is the whole
        /// document, header included, and it becomes each object in turn while that object's
        /// Deserialize runs.
        /// </summary>
        private JObject _context;

        public JsonDeserializer(JObject context, string? type = null)
        {
            // The header gives the format version and the content type; the type check is skipped
            // when no type is given.
            var file = new JsonFile(context);

            _context = context;
            Version = file.FormatVersion;
            ContentType = file.ContentType;
            if (type != null && type != file.ContentType)
            {
                throw new Exception($"Exptected file type '{type}', but read type '{file.ContentType}'");
            }
        }

        public static T Load<T>(Spin.Pillars.FileSystem.File source, string? type = null)
            where T : ISerializable

        {
            return Parse<T>(source.ReadAllText(), type);
        }

        public static T Parse<T>(Stream source, string? type = null)
           where T : ISerializable
        {
            var sr = new StreamReader(source);
            string json = sr.DisposeAfter(x => x.ReadToEnd());
            return Parse<T>(json, type);
        }

        public static T Parse<T>(string source, string? type = null)
             where T : ISerializable

        {
            var jobj = (JObject)JsonConvert.DeserializeObject(source);
            var deserializer = new JsonDeserializer(jobj, type);
            // Content must be a JSON object for this cast. The writer puts no "__type" on the
            // root, so the root is built as T unless a tag is present.
            return (T)deserializer.Deserialize((JObject)jobj["Content"], typeof(T));
        }
        public static IEnumerable<T> ParseArray<T>(string source, string? type = null)
           where T : ISerializable
        {
            var jobj = (JObject)JsonConvert.DeserializeObject(source);
            var deserializer = new JsonDeserializer(jobj, type);
            // Elements that are not objects are dropped by OfType. The sequence is lazy, and
            // ToList runs it here in order, so References fills in the order the items were
            // written.
            var items = deserializer.Deserialize((JArray)jobj["Content"], typeof(T));
            return items.Cast<T>().ToList();
        }
        public static IEnumerable<T> ParseArray<T>(Stream source)
            where T : ISerializable
        {
            using var sr = new StreamReader(source);
            // No content type is passed, so the header's type is not checked.
            return ParseArray<T>(sr.ReadToEnd());
        }

        public int Version { get; }

        public string ContentType { get; }
        public JObject Context => _context;

        /// <summary>
        /// Holds every object created while reading, at the index where it was created. Indices
        /// match the writer's ids only if each object reads its members in the same order it wrote
        /// them.
        /// </summary>
        private List<ISerializable?> References { get; } = new();

        /// <summary>
        /// Holds the enclosing objects' contexts. Each Deserialize pushes one before switching
        /// _context and pops it afterwards.
        /// </summary>
        private Stack<JObject> _stack = new();
        /// <summary>
        /// Caches the read delegates that Read&lt;T&gt; builds, one Func&lt;JsonDeserializer,
        /// string, T&gt; per T, stored as object.
        /// </summary>
        private Dictionary<Type, object> _readers = new();

        private IEnumerable<ISerializable?> Deserialize(JArray source, Type type)
        {
            // Lazy: nothing is created until the result is enumerated, and non-object elements,
            // nulls included, are skipped.
            return source.OfType<JObject>().Select(x => ReadChild(x, type));
        }

        private ISerializable? Deserialize(JObject source, Type type)
        {
            if (!type.IsAssignableTo(typeof(ISerializable)))
                throw new ArgumentException($"{type} does not implement ISerializable", nameof(type));

            if (source.ContainsKey("__type"))
                type = ResolveType(source, type);

            // GetUninitializedObject runs no constructor or field initializer, so the object's
            // Deserialize must set every field it needs.
            var newObject = (ISerializable)FormatterServices.GetUninitializedObject(type);

            // The object is registered before its members are read, so a back reference to it from
            // inside its own members, as in a cycle, already finds it.
            References.Add(newObject);

            _stack.Push(_context);
            _context = source;
            newObject.Deserialize(this);
            _context = _stack.Pop();

            return newObject;
        }

        /// <summary>
        /// Generic twin of Deserialize(JObject, Type), used by ReadChildren&lt;T&gt;; the
        /// constraint stands in for the runtime ISerializable check.
        /// </summary>
        private T Deserialize<T>(JObject source)
            where T : ISerializable

        {
            T newObject;
            if (source.ContainsKey("__type"))
            {
                newObject = (T)FormatterServices.GetUninitializedObject(ResolveType(source, typeof(T)));
            }
            else
            {
                newObject = (T)FormatterServices.GetUninitializedObject(typeof(T));
            }
            References.Add(newObject);

            _stack.Push(_context);
            _context = source;
            newObject.Deserialize(this);
            _context = _stack.Pop();

            return newObject;
        }


        /// <summary>
        /// Throws SerializationException when the tag is missing, names no type Type.GetType can
        /// find, or names a type not assignable to expected. A name without an assembly part, such
        /// as the FullName the writer emits, is searched only in the calling assembly and the core
        /// library.
        /// </summary>
        private static Type ResolveType(JObject source, Type expected)
        {
            var name = source.Value<string>("__type");
            var resolved = name == null ? null : Type.GetType(name);
            if (resolved == null || !expected.IsAssignableFrom(resolved))
                throw new SerializationException($"Type '{name}' is not assignable to {expected}");
            return resolved;
        }

        private ISerializable? ReadChild(JObject source, Type type)
        {
            if (source.ContainsKey("__backreference"))
            {
                // Returns the object already built, not a copy; for example, {"__backreference":
                // 0} returns the root.
                return References[source.Value<int>("__backreference")];
            }
            return Deserialize(source, type);
        }

        private T? ReadChild<T>(string name)
            where T : ISerializable

        {
            var token = _context[name];

            if (token is not JObject child || child.Type == JTokenType.Null)
                return default;

            return ReadChild<T>(child);
        }

        private T? ReadChild<T>(JObject source)
             where T : ISerializable

        {
            if (source.ContainsKey("__backreference"))
            {
                return (T?)References[source.Value<int>("__backreference")];
            }

            return Deserialize<T>(source);
        }

        /// <summary>
        /// Used by Read&lt;T&gt; for single ISerializable values; a missing, null or non-object
        /// property gives null.
        /// </summary>
        private ISerializable? ReadChild(string name, Type type)
        {
            if (_context[name] is not JObject child || child.Type == JTokenType.Null)
                return null;


            return ReadChild(child, type);
        }


        /// <summary>
        /// An iterator, so nothing runs until the result is enumerated, and _context is read at
        /// that moment rather than at the call. A missing or null property gives no items, null
        /// elements yield null, and any other non-object element throws.
        /// </summary>
        public IEnumerable<ISerializable?> ReadChildren(string name, Type type)
        {
            if (_context[name] is null)
                yield break;

            if (_context[name].Type == JTokenType.Null)
                yield break;

            foreach (var child in (JArray)_context[name])
            {
                if (child is JObject jo)
                {
                    yield return ReadChild(jo, type);
                }
                else if (child is JValue jv && jv.Value is null)
                {
                    yield return null;
                }
                else throw new Exception();
            }
        }


        public List<T?> ReadChildren<T>(string name)
            where T : ISerializable
        {
            // Reads eagerly, while _context still points at the caller's object. A missing or null
            // property gives an empty list, so a collection the writer left out for being empty
            // reads back as empty.
            if ((_context[name] is null) || (_context[name].Type == JTokenType.Null))
                return new List<T?>(0);

            var childContext = (JArray)_context[name];
            var children = new List<T?>(childContext.Count);
            var count = childContext.Count;
            for (int x = 0; x != count; x++)
            {
                var child = childContext[x];
                if (child is JObject jo)
                {
                    children.Add(ReadChild<T>(jo));
                }
                else if (child is JValue jv && jv.Value is null)
                {
                    children.Add(default);
                }
                else throw new Exception();
            }
            return children;
        }


        /// <summary>
        /// Reads the {Keys, Values} object JsonSerializer writes for a dictionary and pairs the two
        /// arrays by position: {"Keys": ["a","b"], "Values": [1,2]} gives a→1, b→2.
        /// </summary>
        public Dictionary<TKey, TValue>? Read<TKey, TValue>(string name)
             where TKey : notnull

        {
            if (_context[name] is null)
                return null;
            if (_context[name].Type == JTokenType.Null)
                return null;

            _stack.Push(_context);
            _context = (JObject)_context[name];
            // Both reads run against the dictionary object pushed as _context. ISerializable keys
            // or values go through Read<List<>> and ReadChildren; others are parsed as arrays.
            List<TKey> keys = !typeof(TKey).IsAssignableTo(typeof(ISerializable)) ? Read<TKey[]>("Keys").ToList() : Read<List<TKey>>("Keys");
            List<TValue> values = !typeof(TValue).IsAssignableTo(typeof(ISerializable)) ? Read<TValue[]>("Values").ToList() : Read<List<TValue>>("Values");
            _context = _stack.Pop();

            // ToDictionary throws on duplicate keys, and fewer values than keys fails at the
            // indexer.
            return Enumerable.Range(0, keys.Count).ToDictionary(x => keys[x], x => values[x]);
        }



        /// <summary>
        /// Readers are built once per type and cached in _readers. Generic types other than
        /// Nullable must be IEnumerable&lt;&gt; or List&lt;&gt; whose element is a value type or
        /// ISerializable. Lists of a value type, like other types that are not ISerializable, go
        /// through ParseProperty; lists of ISerializable go through ReadChildren and other
        /// ISerializable types through ReadChild.
        /// </summary>
        public T? Read<T>(string name)
        {
            if (!_readers.ContainsKey(typeof(T)))
            {
                if (typeof(T).IsGenericType)
                {
                    var gtd = typeof(T).GetGenericTypeDefinition();
                    if (gtd != typeof(Nullable<>))
                    {
                        var ga = typeof(T).GetGenericArguments()[0];
                        // A reference-type argument that is not ISerializable, string included,
                        // throws here, so List<string> is rejected.
                        if (!ga.IsValueType && !typeof(ISerializable).IsAssignableFrom(ga))
                        {
                            throw new Exception(ga.Name + " must implement ISerializable");
                        }
                        // ConstructReadChildren returns a delegate producing List<ga>. It still
                        // passes the cast to a Func producing IEnumerable<ga> below, because Func
                        // is covariant in its result.
                        if (!ga.IsValueType)
                            _readers[typeof(T)] = gtd == typeof(IEnumerable<>)
                                ? ConstructReadChildren(ga)
                                : gtd == typeof(List<>)
                                    ? ConstructReadChildren(ga)
                                    : throw new NotSupportedException(gtd.ToString());
                    }
                }

                if (!_readers.ContainsKey(typeof(T)))
                {
                    // Types not handled above land here. Nullable<>, value-type lists such as
                    // List<int>, arrays and plain values go to ParseProperty; non-generic
                    // ISerializable types go to ReadChild.
                    _readers[typeof(T)] = typeof(T).IsAssignableTo(typeof(ISerializable))
                        ? new Func<JsonDeserializer, string, T>((JsonDeserializer x, string y) => (T)x.ReadChild(y, typeof(T)))
                        : new Func<JsonDeserializer, string, T>((JsonDeserializer x, string y) => x._context.ParseProperty<T>(y, false).Value);
                }
            }

            return ((Func<JsonDeserializer, string, T>)_readers[typeof(T)])(this, name);
        }

        private object ConstructReadChildren(Type type)
        {
            var p = Expression.Parameter(typeof(JsonDeserializer));
            var p1 = Expression.Parameter(typeof(string));

            // Binds by name and type argument to the generic ReadChildren<type>(string).
            var exp = Expression.Call(p, "ReadChildren", new[] { type }, p1);
            var lambda = Expression.Lambda(exp, p, p1);
            return lambda.Compile();
        }

        private object ConstructReadChild(Type type)
        {
            var p = Expression.Parameter(typeof(JsonDeserializer));
            var p1 = Expression.Parameter(typeof(string));

            // Binds to ReadChild<type>(string); Expression.Call by name also finds non-public
            // methods.
            var exp = Expression.Call(p, "ReadChild", new[] { type }, p1);
            var lambda = Expression.Lambda(exp, p, p1);
            return lambda.Compile();
        }
    }
}
