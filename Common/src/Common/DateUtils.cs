using System;
using System.Globalization;

namespace Common
{
    /// <summary>
    /// The clinical system's dates are "dd/MM/yyyy" (default) or "dd/MM/yyyy HH:mm:ss" (long);
    /// FHIR dates are ISO 8601. Text that does not parse gives DateTime.MinValue, or null for the
    /// nullable forms.
    /// </summary>
    public static class DateUtils
    {
        public const string DefaultDateFormat = "dd/MM/yyyy";
        public const string LongDateTimeFormat = "dd/MM/yyyy HH:mm:ss";
        private const string FhirDateFormat = "yyyy-MM-dd";
        private static readonly string[] DefaultFormats = { LongDateTimeFormat, "dd/MM/yyyy HH:mm", DefaultDateFormat };

        public static string ToDefaultDateString(this DateTime date) => date.ToString(DefaultDateFormat, CultureInfo.InvariantCulture);

        public static string ToLongDateTimeString(this DateTime date) => date.ToString(LongDateTimeFormat, CultureInfo.InvariantCulture);

        public static DateTime DefaultDateStringToDate(this string date)
        {
            return DateTime.TryParseExact(date?.Trim(), DefaultFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                ? result
                : DateTime.MinValue;
        }

        public static DateTimeOffset? DefaultDateStringToNullableDate(string date) => ToNullableDateTimeOffset(DefaultDateStringToDate(date));

        public static DateTimeOffset? ToNullableDateTimeOffset(DateTime date) => date == DateTime.MinValue ? null : new DateTimeOffset(date);

        /// <summary>
        /// A default date and an "HH:mm" time, e.g. "07/03/2020" and "09:30", as a local time.
        /// </summary>
        public static DateTimeOffset DefaultDateTimeStringToDateTime(string date, string time)
        {
            var result = DefaultDateStringToDate(date);
            if (result != DateTime.MinValue && TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var timeOfDay))
            {
                result = result.Add(timeOfDay);
            }

            return result == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(result);
        }

        /// <summary>
        /// "07/03/2020" gives "2020-03-07"; a default date with a time gives the full FHIR
        /// dateTime with the local offset. Empty or unparsable text gives null.
        /// </summary>
        public static string ConvertDefaultDateToFhirDate(string date)
        {
            var result = DefaultDateStringToDate(date);
            if (result == DateTime.MinValue) return null;
            return result.TimeOfDay == TimeSpan.Zero
                ? result.ToString(FhirDateFormat, CultureInfo.InvariantCulture)
                : new DateTimeOffset(result).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A date in the given format, e.g. "07-Mar-2020" with "dd-MMM-yyyy", as a FHIR date.
        /// </summary>
        public static string DateStringToFhirDate(string date, string format)
        {
            return DateTime.TryParseExact(date?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                ? result.ToString(FhirDateFormat, CultureInfo.InvariantCulture)
                : null;
        }

        public static string FhirDateToAltDateString(string fhirDate, string format)
        {
            var date = FhirDateToDate(fhirDate);
            return date?.ToString(format, CultureInfo.InvariantCulture);
        }

        public static DateTime? FhirDateToDate(this string fhirDate)
        {
            var date = FhirToDateTime(fhirDate);
            return date == DateTime.MinValue ? null : date.Date;
        }

        /// <summary>
        /// A FHIR date or dateTime as a local DateTime; a dateTime with an offset is converted to
        /// local time.
        /// </summary>
        public static DateTime FhirToDateTime(string fhirDate)
        {
            if (string.IsNullOrWhiteSpace(fhirDate)) return DateTime.MinValue;
            if (DateTime.TryParseExact(fhirDate.Trim(), new[] { FhirDateFormat, "yyyy-MM", "yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }

            return DateTimeOffset.TryParse(fhirDate.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTime)
                ? dateTime.LocalDateTime
                : DateTime.MinValue;
        }

        /// <summary>
        /// The local offset on that date, e.g. "+01:00" in British summer time.
        /// </summary>
        public static string GetTimeZoneOffset(this DateTime date)
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(date);
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
        }
    }
}
