// Stand-in for the FHIR .NET SDK JSON serializers and parsers (DSTU1 FhirSerializer/FhirParser, STU3 FhirJson*).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Hl7.Fhir.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hl7.Fhir.Serialization
{
    public static class FhirSerializer
    {
        public static string SerializeResourceToJson(Resource resource) => FhirJson.Serialize(resource, dstu1: true);

        public static string SerializeBundleToJson(Bundle bundle) => FhirJson.Serialize(bundle, dstu1: true);
    }

    public static class FhirParser
    {
        public static Resource ParseResourceFromJson(string json) => FhirJson.ParseResource(FhirJson.Load(json), dstu1: true);

        public static Bundle ParseBundleFromJson(string json) => (Bundle)ParseResourceFromJson(json);
    }

    public class FhirJsonSerializer
    {
        public string SerializeToString(Base instance) => FhirJson.Serialize(instance, dstu1: false);
    }

    public class FhirJsonParser
    {
        public T Parse<T>(string json) where T : Base
        {
            var token = FhirJson.Load(json);
            return typeof(Resource).IsAssignableFrom(typeof(T))
                ? (T)(Base)FhirJson.ParseResource(token, dstu1: false)
                : (T)FhirJson.Read(token, typeof(T), dstu1: false);
        }
    }

    /// <summary>
    /// Reflection over public read-write properties: camelCase names, nulls and empty lists left out,
    /// enums as FHIR codes, primitives as plain values, properties typed Element as choice elements.
    /// </summary>
    internal static class FhirJson
    {
        private static readonly ConcurrentDictionary<Type, (PropertyInfo Property, string Name)[]> PropertyCache =
            new ConcurrentDictionary<Type, (PropertyInfo, string)[]>();

        private static readonly Dictionary<string, Type> ChoiceTypes = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested)
            .ToDictionary(t => ChoiceName(t, dstu1: true));

        internal static string Serialize(object value, bool dstu1)
            => (Write(value, dstu1) ?? new JObject()).ToString(Formatting.None);

        internal static JToken Load(string json)
        {
            using var reader = new JsonTextReader(new StringReader(json))
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            return JToken.ReadFrom(reader);
        }

        private static JToken Write(object value, bool dstu1)
        {
            switch (value)
            {
                case null:
                    return null;
                case JToken token:
                    return token;
                case Bundle bundle:
                    return dstu1 ? WriteDstu1Bundle(bundle) : WriteObject(bundle, false, "Bundle");
                case Resource resource:
                    return WriteObject(resource, dstu1, ModelInfo.GetResourceTypeName(resource.GetType()));
                case Primitive primitive:
                    return Write(primitive.ObjectValue, dstu1);
                case GenderValue gender:
                    return gender.Code != null ? Write(gender.Code, dstu1) : Write(gender.Concept, dstu1);
                case FamilyName family:
                    return dstu1 ? Write(family.ToList(), true) : Write(family.ToString(), false);
                case string or UriString:
                    return new JValue(value.ToString());
                case Uri uri:
                    return new JValue(uri.OriginalString);
                case Enum code:
                    return new JValue(CodeOf(code));
                case DateTimeOffset date:
                    return new JValue(date.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture));
                case byte[] bytes:
                    return new JValue(Convert.ToBase64String(bytes));
                case IEnumerable list:
                    var array = new JArray(list.Cast<object>().Select(item => Write(item, dstu1)).Where(item => item != null));
                    return array.Count == 0 ? null : array;
                case Base element:
                    return WriteObject(element, dstu1, null);
                default:
                    return new JValue(value);
            }
        }

        private static JObject WriteObject(object instance, bool dstu1, string resourceType)
        {
            var json = new JObject();
            if (resourceType != null) json["resourceType"] = resourceType;
            foreach (var (property, name) in Properties(instance.GetType()))
            {
                // DSTU1 bundle members have no place in an STU3 bundle.
                if (property.DeclaringType == typeof(Bundle) && property.Name is "Title" or "LastUpdated" or "Entries") continue;
                var value = property.GetValue(instance);
                var token = Write(value, dstu1);
                if (token == null) continue;
                json[property.PropertyType == typeof(Element) ? name + ChoiceName(value.GetType(), dstu1) : name] = token;
            }
            return json.Count == 0 ? null : json;
        }

        private static JObject WriteDstu1Bundle(Bundle bundle)
        {
            var json = new JObject { ["resourceType"] = "Bundle" };
            Add(json, "title", bundle.Title);
            Add(json, "id", bundle.Id);
            Add(json, "updated", bundle.LastUpdated);
            Add(json, "entry", bundle.Entries.Where(e => e != null).Select(entry =>
            {
                var item = new JObject();
                Add(item, "title", entry.Title);
                Add(item, "id", entry.Id);
                Add(item, "updated", entry.LastUpdated);
                Add(item, "content", (entry as ResourceEntry)?.Resource);
                return item;
            }).ToList());
            return json;
        }

        private static void Add(JObject json, string name, object value)
        {
            var token = Write(value, true);
            if (token != null) json[name] = token;
        }

        private static string ChoiceName(Type type, bool dstu1)
        {
            if (!dstu1 && typeof(ResourceReference).IsAssignableFrom(type)) return "Reference";
            if (!dstu1 && type == typeof(SimpleQuantity)) return "Quantity";
            return type.Name.StartsWith("Fhir") ? type.Name.Substring(4) : type.Name;
        }

        private static string CodeOf(Enum value)
        {
            var name = value.ToString();
            var member = value.GetType().GetField(name)?.GetCustomAttribute<EnumMemberAttribute>();
            if (member?.Value != null) return member.Value;
            return name.All(char.IsUpper) ? name : Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
        }

        /// <summary>
        /// Base class properties first; a property hidden with "new" in a subclass takes the base one's place.
        /// </summary>
        private static (PropertyInfo Property, string Name)[] Properties(Type type) => PropertyCache.GetOrAdd(type, t =>
        {
            var levels = new List<Type>();
            for (var level = t; level != null; level = level.BaseType) levels.Insert(0, level);
            var properties = new List<PropertyInfo>();
            foreach (var property in levels.SelectMany(level => level.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0) continue;
                var index = properties.FindIndex(p => p.Name == property.Name);
                if (index >= 0) properties[index] = property;
                else properties.Add(property);
            }
            return properties.Select(p => (p, p.Name == nameof(Element.ElementId) ? "id" : char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1).TrimEnd('_'))).ToArray();
        });

        internal static Resource ParseResource(JToken token, bool dstu1)
        {
            var json = token as JObject ?? throw new FormatException("A resource must be a JSON object");
            var name = (string)json["resourceType"] ?? throw new FormatException("The JSON has no resourceType");
            if (name == "Bundle" && dstu1) return ReadDstu1Bundle(json);
            var type = ModelInfo.FindResourceType(name, preferRegistered: dstu1) ?? throw new FormatException($"Unknown resource type '{name}'");
            return (Resource)ReadObject(json, type, dstu1);
        }

        private static Bundle ReadDstu1Bundle(JObject json)
        {
            var bundle = new Bundle
            {
                Title = (string)json["title"],
                Id = (string)json["id"],
                LastUpdated = (DateTimeOffset?)Read(json["updated"], typeof(DateTimeOffset?), true)
            };
            foreach (var item in json["entry"] as JArray ?? new JArray())
            {
                bundle.Entries.Add(new ResourceEntry
                {
                    Title = (string)item["title"],
                    Id = (string)item["id"],
                    LastUpdated = (DateTimeOffset?)Read(item["updated"], typeof(DateTimeOffset?), true),
                    Resource = item["content"] == null ? null : ParseResource(item["content"], true)
                });
            }
            return bundle;
        }

        internal static object Read(JToken token, Type type, bool dstu1)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return (string)token;
            if (t.IsEnum) return ParseCode(t, (string)token);
            if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse((string)token, CultureInfo.InvariantCulture);
            if (t == typeof(UriString)) return (UriString)(string)token;
            if (t == typeof(Uri)) return new Uri((string)token, UriKind.RelativeOrAbsolute);
            if (t == typeof(byte[])) return Convert.FromBase64String((string)token);
            if (t == typeof(FamilyName)) return token is JArray parts ? new FamilyName(parts.Values<string>()) : (FamilyName)(string)token;
            if (t == typeof(GenderValue))
            {
                return token is JObject
                    ? (GenderValue)(CodeableConcept)Read(token, typeof(CodeableConcept), dstu1)
                    : (GenderValue)(AdministrativeGender)ParseCode(typeof(AdministrativeGender), (string)token);
            }
            if (typeof(Resource).IsAssignableFrom(t)) return ParseResource(token, dstu1);
            if (typeof(Primitive).IsAssignableFrom(t))
            {
                var primitive = (Primitive)Activator.CreateInstance(t);
                primitive.ObjectValue = Read(token, primitive.ValueType, dstu1);
                return primitive;
            }
            if (typeof(IEnumerable).IsAssignableFrom(t))
            {
                var itemType = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in token as JArray ?? new JArray(token)) list.Add(Read(item, itemType, dstu1));
                return list;
            }
            return token is JObject json ? ReadObject(json, t, dstu1) : token.ToObject(t);
        }

        private static object ReadObject(JObject json, Type type, bool dstu1)
        {
            var instance = Activator.CreateInstance(type);
            var properties = Properties(type);
            foreach (var member in json.Properties())
            {
                var (property, name) = properties.FirstOrDefault(p => p.Name == member.Name);
                var valueType = property?.PropertyType;
                if (property == null)
                {
                    // A choice element, e.g. valueQuantity for the property Value.
                    (property, name) = properties.FirstOrDefault(p => p.Property.PropertyType == typeof(Element) && member.Name.StartsWith(p.Name));
                    valueType = property == null ? null : ChoiceType(member.Name.Substring(name.Length));
                }
                // JSON members that match no property, including choice suffixes with no known
                // type, are skipped silently here; the SDK's JSON parsers by default throw a
                // FormatException for an unknown member instead.
                if (valueType == null || valueType == typeof(Element)) continue;
                property.SetValue(instance, Read(member.Value, valueType, dstu1));
            }
            return instance;
        }

        private static Type ChoiceType(string suffix)
        {
            if (suffix == "Reference") return typeof(ResourceReference);
            return ChoiceTypes.TryGetValue(suffix, out var type) ? type : null;
        }

        private static object ParseCode(Type enumType, string code)
        {
            foreach (Enum value in Enum.GetValues(enumType))
            {
                if (string.Equals(CodeOf(value), code, StringComparison.OrdinalIgnoreCase)) return value;
            }
            throw new FormatException($"'{code}' is not a code of {enumType.Name}");
        }
    }
}
