// Stand-in for the remote booking REST service that IO.Swagger.Api.DefaultApi calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookingService
{
    /// <summary>
    /// Serves GET /slots/{yyyy-MM-dd}, POST /appointments and PUT /appointments/{id} on 127.0.0.1.
    /// A slot is free while no booked appointment names it. Basic credentials are checked when a
    /// user or password is given (401), the x-api-key header when a key is given (403).
    /// </summary>
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private volatile bool _stopped;
        private readonly List<JObject> _slots;
        private readonly Dictionary<string, JObject> _appointments = new Dictionary<string, JObject>();
        private readonly string _user;
        private readonly string _password;
        private readonly string _key;
        private int _lastId;

        public Server(int port, string slotsFile, string user = null, string password = null, string key = null)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _slots = JArray.Parse(File.ReadAllText(slotsFile)).Cast<JObject>().ToList();
            _user = user;
            _password = password;
            _key = key;
        }

        /// <summary>The appointments booked or cancelled so far, by id, as stored (camelCase JSON).</summary>
        public Dictionary<string, JObject> Appointments
        {
            get { lock (_appointments) return _appointments.ToDictionary(a => a.Key, a => (JObject)a.Value.DeepClone()); }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }

                int status;
                JToken body;
                try
                {
                    lock (_appointments) status = Answer(context.Request, out body);
                }
                catch (Exception ex)
                {
                    // Only the request can be at fault here: a body or date that does not parse.
                    status = 400;
                    body = Message(ex.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Answer(HttpListenerRequest request, out JToken body)
        {
            if ((!string.IsNullOrEmpty(_user) || !string.IsNullOrEmpty(_password))
                && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password)))
            {
                body = Message("Wrong or missing credentials");
                return 401;
            }
            if (!string.IsNullOrEmpty(_key) && request.Headers["x-api-key"] != _key)
            {
                body = Message("Wrong or missing x-api-key");
                return 403;
            }

            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "slots")
            {
                var date = DateTime.ParseExact(path[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                body = new JArray(FreeSlots().Where(s => ((DateTime)s["start"]).Date == date));
                return 200;
            }
            if (request.HttpMethod == "POST" && path.Length == 1 && path[0] == "appointments")
            {
                var appointment = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                var slotId = (string)appointment["slotId"];
                if (!FreeSlots().Any(s => (string)s["id"] == slotId))
                {
                    body = Message($"Slot '{slotId}' is unknown or already booked");
                    return 409;
                }
                appointment["id"] = (++_lastId).ToString(CultureInfo.InvariantCulture);
                appointment["status"] = "booked";
                _appointments[(string)appointment["id"]] = appointment;
                body = appointment;
                return 201;
            }
            if (request.HttpMethod == "PUT" && path.Length == 2 && path[0] == "appointments")
            {
                var id = Uri.UnescapeDataString(path[1]);
                if (!_appointments.TryGetValue(id, out var appointment))
                {
                    body = Message($"Appointment '{id}' not found");
                    return 404;
                }
                var change = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                appointment["status"] = "cancelled";
                appointment["cancellationReason"] = change["cancellationReason"];
                body = appointment;
                return 200;
            }

            body = Message($"No route for {request.HttpMethod} {request.Url.AbsolutePath}");
            return 404;
        }

        private IEnumerable<JObject> FreeSlots()
        {
            var taken = _appointments.Values.Where(a => (string)a["status"] == "booked").Select(a => (string)a["slotId"]);
            return _slots.Where(s => !taken.Contains((string)s["id"]));
        }

        private static JObject Message(string text) => new JObject { ["message"] = text };
    }
}
