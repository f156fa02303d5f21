// Stand-in for the FHIR .NET SDK model (DSTU1 and STU3 side by side): base classes, data types, primitives.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Hl7.Fhir.Model
{
    public abstract partial class Base
    {
    }

    public interface IExtendable
    {
        List<Extension> Extension { get; set; }
    }

    public abstract partial class Element : Base, IExtendable
    {
        private List<Extension> _extension;

        public string ElementId { get; set; }
        public List<Extension> Extension { get => _extension ??= new List<Extension>(); set => _extension = value; }
    }

    /// <summary>
    /// Extensions and contained resources sit on every resource, as in DSTU1; STU3 code reaches them
    /// through DomainResource.
    /// </summary>
    public abstract partial class Resource : Base, IExtendable
    {
        private List<Extension> _extension;
        private List<Resource> _contained;

        public string Id { get; set; }
        public Meta Meta { get; set; }
        public List<Resource> Contained { get => _contained ??= new List<Resource>(); set => _contained = value; }
        public List<Extension> Extension { get => _extension ??= new List<Extension>(); set => _extension = value; }
    }

    public abstract partial class DomainResource : Resource
    {
    }

    /// <summary>
    /// A uri member: DSTU1 callers give a Uri, STU3 callers a string. Compares and converts as a string.
    /// </summary>
    public sealed partial class UriString : IEquatable<UriString>
    {
        private readonly string _value;

        private UriString(string value) { _value = value; }

        public static implicit operator UriString(string value) => value == null ? null : new UriString(value);
        public static implicit operator UriString(Uri value) => value == null ? null : new UriString(value.OriginalString);
        public static implicit operator string(UriString value) => value?._value;
        public static bool operator ==(UriString left, string right) => (string)left == right;
        public static bool operator !=(UriString left, string right) => (string)left != right;
        public static bool operator ==(string left, UriString right) => left == (string)right;
        public static bool operator !=(string left, UriString right) => left != (string)right;

        public bool Equals(UriString other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => obj is UriString other ? Equals(other) : obj is string s && s == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    /// <summary>
    /// HumanName.Family: a list of parts in DSTU1, one string in STU3.
    /// </summary>
    public sealed partial class FamilyName : IEnumerable<string>
    {
        private readonly List<string> _parts;

        public FamilyName(IEnumerable<string> parts) { _parts = parts.ToList(); }

        public static implicit operator FamilyName(string family) => family == null ? null : new FamilyName(new[] { family });
        public static implicit operator FamilyName(List<string> parts) => parts == null ? null : new FamilyName(parts);
        public static implicit operator string(FamilyName name) => name?.ToString();

        public IEnumerator<string> GetEnumerator() => _parts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => _parts.Count == 0 ? null : string.Join(" ", _parts);
    }

    /// <summary>
    /// Patient.Gender: a CodeableConcept in DSTU1, an AdministrativeGender code in STU3.
    /// </summary>
    public partial struct GenderValue
    {
        public GenderValue(AdministrativeGender? code, CodeableConcept concept)
        {
            Code = code;
            Concept = concept;
        }

        public AdministrativeGender? Code { get; }
        public CodeableConcept Concept { get; }
        public List<Coding> Coding => Concept?.Coding;

        public static implicit operator GenderValue(AdministrativeGender code) => new GenderValue(code, null);
        public static implicit operator GenderValue(CodeableConcept concept) => new GenderValue(null, concept);

        public override string ToString() => Code?.ToString() ?? Concept?.Text;
    }

    public enum AdministrativeGender { Male, Female, Other, Unknown }

    public enum ObservationStatus { Registered, Preliminary, Final, Amended, Corrected, Cancelled, EnteredInError, Unknown }

    public enum DocumentReferenceStatus { Current, Superseded, EnteredInError }

    public enum PublicationStatus { Draft, Active, Retired, Unknown }

    public enum ParticipationStatus { Accepted, Declined, Tentative, NeedsAction }

    public abstract partial class Primitive : Element
    {
        internal abstract object ObjectValue { get; set; }
        internal abstract Type ValueType { get; }
    }

    public abstract partial class Primitive<T> : Primitive
    {
        public T Value { get; set; }
        internal override object ObjectValue { get => Value; set => Value = (T)value; }
        internal override Type ValueType => typeof(T);
    }

    public partial class FhirString : Primitive<string>
    {
        public FhirString() { }
        public FhirString(string value) { Value = value; }
    }

    public partial class FhirDateTime : Primitive<string>
    {
        public FhirDateTime() { }
        public FhirDateTime(string value) { Value = value; }
    }

    public partial class Date : Primitive<string>
    {
        public Date() { }
        public Date(string value) { Value = value; }
    }

    public partial class Instant : Primitive<DateTimeOffset?>
    {
        public Instant() { }
        public Instant(DateTimeOffset? value) { Value = value; }
    }

    public partial class FhirBoolean : Primitive<bool?>
    {
        public FhirBoolean() { }
        public FhirBoolean(bool? value) { Value = value; }
    }

    public partial class Integer : Primitive<int?>
    {
        public Integer() { }
        public Integer(int? value) { Value = value; }
    }

    public partial class Markdown : Primitive<string>
    {
        public Markdown() { }
        public Markdown(string value) { Value = value; }

        // DSTU1 ValueSet.Description is a plain string.
        public static implicit operator Markdown(string value) => value == null ? null : new Markdown(value);
    }

    public partial class FhirUri : Primitive<string>
    {
        public FhirUri() { }
        public FhirUri(string value) { Value = value; }
    }

    public partial class Code : Primitive<string>
    {
        public Code() { }
        public Code(string value) { Value = value; }
    }

    public partial class Extension : Element
    {
        public UriString Url { get; set; }
        public Element Value { get; set; }
    }

    public partial class Meta : Element
    {
        public List<string> Profile { get; set; }
    }

    public partial class Identifier : Element
    {
        public string Label { get; set; }
        public UriString System { get; set; }
        public string Value { get; set; }
    }

    public partial class Coding : Element
    {
        public UriString System { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public partial class CodeableConcept : Element
    {
        /// <summary>
        /// Stays null until it is set, so code reading it must check for null. The SDK's generated
        /// list getters instead create and keep an empty list on first read, as the Extension
        /// getter above does here.
        /// </summary>
        public List<Coding> Coding { get; set; }
        public string Text { get; set; }
    }

    public partial class ResourceReference : Element
    {
        public string Reference { get; set; }
        public Identifier Identifier { get; set; }
        public string Display { get; set; }
    }

    public partial class Period : Element
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public partial class Quantity : Element
    {
        public decimal? Value { get; set; }
        public QuantityComparator? Comparator { get; set; }
        public string Units { get; set; }
        public string Unit { get; set; }

        public enum QuantityComparator
        {
            [EnumMember(Value = "<")] LessThan,
            [EnumMember(Value = "<=")] LessOrEqual,
            [EnumMember(Value = ">=")] GreaterOrEqual,
            [EnumMember(Value = ">")] GreaterThan
        }
    }

    public partial class SimpleQuantity : Quantity
    {
    }

    public partial class HumanName : Element
    {
        public FamilyName Family { get; set; }
        public List<string> Given { get; set; }
        public List<string> Prefix { get; set; }
    }

    public partial class ContactPoint : Element
    {
        public ContactPointSystem? System { get; set; }
        public string Value { get; set; }

        public enum ContactPointSystem { Phone, Fax, Email, Pager, Url, Sms, Other }
    }

    /// <summary>
    /// The DSTU1 name of ContactPoint; Patient.Telecom holds these so both versions can read it.
    /// </summary>
    public partial class Contact : ContactPoint
    {
        public static class ContactSystem
        {
            public const ContactPointSystem Phone = ContactPointSystem.Phone;
        }
    }

    public partial class Annotation : Element
    {
        public string Text { get; set; }
    }

    public partial class Attachment : Element
    {
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
    }

    public partial class Dosage : Element
    {
        public string Text { get; set; }
    }

    public static partial class ExtensionExtensions
    {
        public static Extension AddExtension(this IExtendable extendable, UriString uri, Element value)
        {
            var extension = new Extension { Url = uri, Value = value };
            (extendable.Extension ??= new List<Extension>()).Add(extension);
            return extension;
        }

        public static string GetStringExtension(this IExtendable extendable, UriString uri)
            => (FindExtension(extendable, uri)?.Value as FhirString)?.Value;

        public static int? GetIntegerExtension(this IExtendable extendable, UriString uri)
            => (FindExtension(extendable, uri)?.Value as Integer)?.Value;

        private static Extension FindExtension(IExtendable extendable, UriString uri)
            => extendable?.Extension?.FirstOrDefault(e => Equals(e.Url, uri));
    }

    public static partial class ModelInfo
    {
        private static readonly ConcurrentDictionary<string, Type> Registered = new ConcurrentDictionary<string, Type>();
        private static readonly Dictionary<string, Type> BuiltIn = typeof(Resource).Assembly.GetTypes()
            .Where(t => typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested)
            .ToDictionary(t => t.Name);

        /// <summary>
        /// Makes the parser build <paramref name="type"/> for <paramref name="resourceType"/>. DSTU1 parsing
        /// prefers registered types, STU3 parsing prefers the classes of this assembly.
        /// </summary>
        public static void RegisterResourceType(string resourceType, Type type)
        {
            if (!typeof(Resource).IsAssignableFrom(type))
                throw new ArgumentException($"{type} is not a Resource", nameof(type));
            Registered[resourceType] = type;
        }

        internal static Type FindResourceType(string resourceType, bool preferRegistered)
        {
            Registered.TryGetValue(resourceType, out var registered);
            BuiltIn.TryGetValue(resourceType, out var builtIn);
            return preferRegistered ? registered ?? builtIn : builtIn ?? registered;
        }

        internal static string GetResourceTypeName(Type type)
            => Registered.FirstOrDefault(r => r.Value == type).Key ?? type.Name;
    }
}
