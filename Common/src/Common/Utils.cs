/*
 * Shared static helpers: they record the adapter's profile and version for later readers, make and
 * unwrap brace GUIDs, pack a patient id into binary ids and split it back, build Binary JSON and
 * relative FHIR references, and convert objects to and from XML. ClinicalSystemProfile and
 * ClinicalSystemVersion stay null until AsClinicalSystemProfile has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

namespace Common
{
    public static class Utils
    {
        public enum PrescriptionType
        {
            Acute,
            Repeat,
            Issue
        }

        /// <summary>
        /// The profile and version of the adapter last set up, e.g. "Emis 1.0.0.0"; metadata
        /// reports it as the software.
        /// </summary>
        public static string ClinicalSystemProfile { get; private set; }

        public static string ClinicalSystemVersion { get; private set; }

        /// <summary>
        /// Sets both properties as a side effect; an assembly name without a version leaves
        /// ClinicalSystemVersion null.
        /// </summary>
        public static string AsClinicalSystemProfile(AssemblyName assemblyName, string profile)
        {
            ClinicalSystemVersion = assemblyName.Version?.ToString();
            ClinicalSystemProfile = profile;
            return $"{profile} {ClinicalSystemVersion}";
        }

        /// <summary>
        /// A new upper-case GUID in braces, as the clinical system writes them.
        /// </summary>
        public static string CreateGuid() => Guid.NewGuid().ToString("B").ToUpperInvariant();

        /// <summary>
        /// "{A1B2-...}" gives "A1B2-...", a valid FHIR id.
        /// </summary>
        public static string StripGuid(string guid) => guid?.Trim('{', '}');

        /// <summary>
        /// Binary ids carry the patient id, e.g. "12.{GUID}", since the clinical system finds an
        /// attachment only within its patient.
        /// </summary>
        public static string EncodeWithPatientId(string id, string patientId) => $"{patientId}.{id}";

        /// <summary>
        /// Splits at the first dot only, so "12.{A.B}" gives "12" and "{A.B}"; with no dot, or a
        /// null input, the patient part is empty and the whole input, even null, becomes the id.
        /// </summary>
        public static string[] DecodePatientAndId(string encoded)
        {
            var index = encoded?.IndexOf('.') ?? -1;
            return index < 0
                ? new[] { string.Empty, encoded }
                : new[] { encoded.Substring(0, index), encoded.Substring(index + 1) };
        }

        public static string BinaryJson(string id, string base64Content)
        {
            // Formatting.None writes compact single-line JSON; the content is taken as already
            // base64 and is not checked.
            return new JObject
            {
                ["resourceType"] = "Binary",
                ["id"] = id,
                ["contentType"] = "application/octet-stream",
                ["content"] = base64Content
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string ResourceReferenceAsString(string id, FhirResourceReference resourceType) => $"{resourceType.ResourceName()}/{id}";

        /// <summary>
        /// Relative, so "Patient/12" needs no base address.
        /// </summary>
        public static Uri ResourceReferenceAsUri(string id, FhirResourceReference resourceType) => new Uri(ResourceReferenceAsString(id, resourceType), UriKind.Relative);

        /// <summary>
        /// Unlike "is", a subclass of T gives false.
        /// </summary>
        public static bool IsExactType<T>(object value) => value != null && value.GetType() == typeof(T);

        public static bool IsNullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;

        /// <summary>
        /// Empty, null or non-numeric text gives null rather than 0.
        /// </summary>
        public static int? NullableInt(this string value) => int.TryParse(value, out var result) ? result : null;

        public static string PrefixWithNewLine(this string text) => string.IsNullOrEmpty(text) ? text : Environment.NewLine + text;

        /// <summary>
        /// Null stays null and only longer strings are cut, e.g. "abcdef" with 4 gives "abcd".
        /// </summary>
        public static string ToMaxLength(string value, int maxLength) => value?.Length > maxLength ? value.Substring(0, maxLength) : value;

        public static T DeserialiseXml<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string SerialiseObjectToXml(this object value)
        {
            // UTF8Encoding(false) writes no byte-order mark, so the decoded string does not begin
            // with one.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                }

                // Read only after the writer's using block has disposed it, which flushes its
                // buffered output into the stream.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
