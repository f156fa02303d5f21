/*
 * Unpacks the loosely typed argument arrays passed to the facade into a URL, an optional body, a
 * connection string and headers. The positional order is URL, then data when it is expected, then
 * connection string, then a JSON headers array. Missing trailing items become null, and a missing
 * connection string falls back to the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.mireto.pyrusconnect.edge {
    public class RequestParams {

        public string Url { get; private set; }
        public string Data { get; private set; }
        public string ConnectionString { get; private set; }
        public NameValueCollection Headers { get; private set; }

        private RequestParams(string url, string data, string connectionString, string headers) {
            Url = url;
            Data = data;
            ConnectionString = connectionString;
            Headers = HeadersFromString(headers);
        }

        /// <summary>
        /// Expects text like [{"key":"Accept","value":"application/json"}], which gives one header.
        /// Valid JSON that is not an array gives an empty collection, and entries with an empty key
        /// or value are skipped. A repeated key adds a second value under the same name.
        /// </summary>
        public static NameValueCollection HeadersFromString(string headers) {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(headers)) {
                return result;
            }

            try {
                if (!(JsonConvert.DeserializeObject(headers) is JArray headerList)) {
                    return result;
                }

                foreach (var headerPair in headerList) {
                    var key = headerPair.Value<string>("key");
                    var value = headerPair.Value<string>("value");
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value)) {
                        result.Add(key, value);
                    }
                }
                return result;
            } catch (JsonReaderException ex) {
                throw new ArgumentException("Headers must be a valid JSON array",ex);
            }
        }

        /// <summary>
        /// With expectData true, ["/Patient","{...}"] gives a URL, a body and the default
        /// connection string. With expectData false, ["/Patient","cs","[...]"] gives no body and
        /// reads headers from the third item, and a fourth item is ignored.
        /// </summary>
        public static RequestParams Create(object argsObj, string defaultConnectionString, bool expectData) {
            var args = argsObj as object[];
            if (args == null || args.Length == 0) {
                throw new ArgumentException("Task parameters not provided");
            }

            if (args.Length > 4) {
                throw new ArgumentException("Too many task parameters, expected max 4");
            }

            var dataIndex = 0;
            string data = null;
            if (expectData) {
                dataIndex = 1;
                data = GetItem(args, dataIndex);
            }

            return new RequestParams(GetItem(args,0), data,GetItem(args,dataIndex+1) ?? defaultConnectionString, GetItem(args,dataIndex+2));
        }

        /// <summary>
        /// A string is returned unchanged. For an array, the first element is returned if it is a
        /// string, otherwise null.
        /// </summary>
        public static string AsSingleString(object argsObj) {
            var str = (argsObj as string);
            if (str != null) {
                return str;
            }

            var args = argsObj as object[];
            if (args == null || args.Length == 0) {
                return null;
            }

            return args[0] as string;
        }

        private static string GetItem(IList<object> args, int index) {
            // Null elements stay null, while any other non-string element makes the cast throw
            // InvalidCastException.
            return index >= args.Count ? null : (string) args[index];
        }
    }
}
