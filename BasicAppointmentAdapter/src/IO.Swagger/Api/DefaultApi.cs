/*
 * Wraps three synchronous calls to a booking service: read the slots for a date, book an
 * appointment and cancel one. Each public method builds a path and hands it, with any body, to
 * Call. Call adds Basic credentials and the api key headers from Configuration, serializes the
 * body with the shared JSON settings, sends the request and returns the response text. The public
 * methods read that text back with the same settings, so property names and enum values use the
 * same camelCase both ways.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using IO.Swagger.Client;
using IO.Swagger.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace IO.Swagger.Api
{
    public interface IDefaultApi
    {
        Slots GetSlotsForDate(DateTime? date);
        Appointment BookAppointment(Appointment appointment);
        void CancelAppointment(string id, Appointment appointment);
    }

    /// <summary>
    /// REST client of the booking service: JSON with camelCase names and lower-case enums; a
    /// status code outside 2xx throws ApiException with that code and the response body.
    /// </summary>
    public class DefaultApi : IDefaultApi
    {
        /// <summary>
        /// Shared by every instance; credentials and key headers go on each request message rather
        /// than on the client, so instances with different configurations never see each other's
        /// headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Null properties are left out of request bodies, and enums are written as camelCase
        /// strings, so StatusEnum.Cancelled goes out as "cancelled".
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) }
        };

        private readonly string _basePath;

        public DefaultApi(string basePath)
        {
            // Dropping a trailing slash keeps one slash at the join, since every path starts with
            // "/": a base ending ".../api/" plus "/appointments" gives ".../api/appointments".
            _basePath = basePath?.TrimEnd('/');
            Configuration = new Configuration();
        }

        public Configuration Configuration { get; set; }

        public Slots GetSlotsForDate(DateTime? date)
        {
            // Rejected before any request is sent, using status 400 as the error code.
            if (date == null) throw new ApiException(400, "Missing required parameter 'date' when calling GetSlotsForDate");
            // Only the date part is sent, formatted invariantly: 7 March 2020 at 14:00 becomes
            // "/slots/2020-03-07".
            var json = Call(HttpMethod.Get, "/slots/" + date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
            return JsonConvert.DeserializeObject<Slots>(json, JsonSettings);
        }

        public Appointment BookAppointment(Appointment appointment)
        {
            // A null appointment is sent with no body; the result is the appointment as the
            // service returns it.
            return JsonConvert.DeserializeObject<Appointment>(Call(HttpMethod.Post, "/appointments", appointment), JsonSettings);
        }

        public void CancelAppointment(string id, Appointment appointment)
        {
            if (id == null) throw new ApiException(400, "Missing required parameter 'id' when calling CancelAppointment");
            // Escaping keeps the id one path segment: "a/b" is sent as "a%2Fb". The response body
            // is read but discarded.
            Call(HttpMethod.Put, "/appointments/" + Uri.EscapeDataString(id), appointment);
        }

        /// <summary>
        /// Returns the response body for a 2xx status; any other status throws ApiException
        /// carrying the status code, with the method, path, status and body in the message.
        /// </summary>
        private string Call(HttpMethod method, string path, object body)
        {
            using var request = new HttpRequestMessage(method, _basePath + path);
            // Basic credentials go only when a user or password is set.
            if (Configuration.Username != null || Configuration.Password != null)
            {
                // A missing half becomes empty, so user "u" with no password is encoded as "u:".
                var credentials = Encoding.UTF8.GetBytes(Configuration.Username + ":" + Configuration.Password);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
            }
            foreach (var header in Configuration.ApiKey) request.Headers.Add(header.Key, header.Value);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");

            // Blocks the calling thread until the whole response has arrived.
            using var response = Client.Send(request);
            // Read before the status check so that a failure message can include the service's
            // error body.
            var content = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, $"Error calling {method} {path}: {(int)response.StatusCode} {content}");
            return content;
        }
    }
}
