/*
 * Turns EMIS appointment session lists and slot lists into FHIR Schedule, Slot or Appointment XML
 * by running stylesheets embedded in the assembly. Each converter loads its stylesheet by manifest
 * resource name and adds a Timezone parameter; slot list conversions also pass the session id,
 * date and display. It then hands the input to ApplyTransform. ApplyTransform encodes the input as
 * UTF-8 and writes the result to memory through a UTF-8 writer. It decodes the result after
 * dropping the byte order mark the writer puts first. Stylesheets are compiled again on every
 * call, since nothing is cached.
 */
namespace EmisAdapter.EmisFhir1
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;

    internal static class XsltConverter
    {
        // AppointmentSessionList to FHIR Schedule
        internal static string ScheduleFromAppointmentSessionList(string xml, string timezone)
        {
            // The name must match the embedded resource's full manifest name, which is the default
            // namespace plus folder path plus file name.
            var transform = GetTransform("EmisAdapter.EmisFhir1.xslt.AppointmentSessionListToFhirSchedule.xslt");
            var args = new XsltArgumentList();
            // Parameters go in the empty namespace, so the stylesheet must declare top-level
            // params with these exact names.
            args.AddParam("Timezone", string.Empty, timezone);
            return ApplyTransform(transform, args, xml);
        }

        // SlotList to FHIR Slot
        internal static string SlotFromSlotList(string xml, string appointmentSessionId, string appointmentSessionDate, string appointmentSessionDisplay, string timezone)
        {
            var transform = GetTransform("EmisAdapter.EmisFhir1.xslt.SlotListToFhirSlot.xslt");
            var args = new XsltArgumentList();
            args.AddParam("AppointmentSessionId", string.Empty, appointmentSessionId);
            args.AddParam("AppointmentSessionDate", string.Empty, appointmentSessionDate);
            args.AddParam("AppointmentSessionDisplay", string.Empty, appointmentSessionDisplay);
            args.AddParam("Timezone", string.Empty, timezone);
            return ApplyTransform(transform, args, xml);
        }

        // SlotList to FHIR Appointment
        internal static string AppointmentFromSlotList(string xml, string appointmentSessionId, string appointmentSessionDate, string appointmentSessionDisplay, string timezone)
        {
            var transform = GetTransform("EmisAdapter.EmisFhir1.xslt.SlotListToFhirAppointment.xslt");
            var args = new XsltArgumentList();
            args.AddParam("AppointmentSessionId", string.Empty, appointmentSessionId);
            args.AddParam("AppointmentSessionDate", string.Empty, appointmentSessionDate);
            args.AddParam("AppointmentSessionDisplay", string.Empty, appointmentSessionDisplay);
            args.AddParam("Timezone", string.Empty, timezone);
            return ApplyTransform(transform, args, xml);
        }

        private static XslCompiledTransform GetTransform(string resourceName)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            // A missing resource is reported with its name instead of failing later inside Load.
            if (stream == null) throw new NullReferenceException($"Failed to load resource {resourceName}");
            using var reader = new XmlTextReader(stream);
            var transform = new XslCompiledTransform();
            transform.Load(reader);
            return transform;
        }

        private static string ApplyTransform(XslCompiledTransform xsl, string xml)
        {
            // Passing null arguments means the stylesheet's own parameter defaults apply.
            return ApplyTransform(xsl, null, xml);
        }

        private static string ApplyTransform(XslCompiledTransform xsl, XsltArgumentList args, string xml)
        {
            // The input is read from its UTF-8 bytes with XmlResolver set to null, so external
            // entities and DTDs it refers to are not fetched.
            XmlReader xmlReader = new XmlTextReader(new MemoryStream(StringToUtf8ByteArray(xml))) { XmlResolver = null };
            var output = new MemoryStream();
            // Encoding.UTF8 makes the writer emit a three-byte UTF-8 byte order mark before the
            // output, which the decode step below then removes.
            var xmlWriter = new XmlTextWriter(output, Encoding.UTF8);
            xsl.Transform(xmlReader, args, xmlWriter);
            return Utf8ByteArrayToString(output.ToArray());
        }

        internal static string Utf8ByteArrayToString(byte[] utf8Bytes, bool includeByteOrderMark = false)
        {
            var encoding = new UTF8Encoding();
            // With the flag set, all bytes are decoded, and a leading byte order mark stays in the
            // string as a U+FEFF character.
            if (includeByteOrderMark) return encoding.GetString(utf8Bytes);
            // The first three bytes are assumed to be the byte order mark. For example, 103 output
            // bytes decode from 100, and input shorter than three bytes throws.
            var bytes = new byte[utf8Bytes.Length - 3];
            Array.Copy(utf8Bytes, 3, bytes, 0, bytes.Length);
            return encoding.GetString(bytes);
        }

        internal static byte[] StringToUtf8ByteArray(string xml)
        {
            // GetBytes writes no byte order mark, so the reader sees the XML text only.
            return new UTF8Encoding().GetBytes(xml);
        }
    }
}
