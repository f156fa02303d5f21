/*
 * Parses AppointmentSession XML into ScheduleInfo entries keyed by session id and keeps them in a
 * static cache shared by all callers. Each MakeCache call replaces that cache. Lookups of an
 * absent id, including any made before a cache is built, fall back to a bare ScheduleInfo created
 * from the id.
 */
using System.Collections.Generic;
using System.Xml;

using Common;

namespace EmisAdapter
{
    public class ScheduleParams
    {
        private static Dictionary<string, ScheduleInfo> _scheduleParamsCache = new Dictionary<string, ScheduleInfo>();
        
        public static Dictionary<string, ScheduleInfo> MakeCache(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            _scheduleParamsCache = new Dictionary<string, ScheduleInfo>();
            foreach (XmlNode sessionElement in doc.GetElementsByTagName("AppointmentSession"))
            {
                // Child order is positional: the first child is the id, the second the session
                // name and the third the date string. A session with no children fails at
                // node.InnerText.
                var node = sessionElement.FirstChild;
                var scheduleInfo = ScheduleInfo.Create(node.InnerText);

                node = node.NextSibling;
                scheduleInfo.Display = node != null ? node.InnerText : null;

                node = node?.NextSibling;
                scheduleInfo.DateStr = node != null ? node.InnerText : null;
                
                // Site is found only if it comes before HolderList; when HolderList comes first,
                // this scan stops there and the site name stays empty.
                for (; node != null 
                           && node.Name != "HolderList" 
                           && node.Name != "Site"; node = node.NextSibling)
                {
                }

                var siteName = string.Empty;
                if (node != null && node.Name == "Site")
                {
                    siteName = GetDictionaryValue(MakeDictionary(node), "Name");
                }

                for (; node != null 
                       && node.Name != "HolderList"; node = node.NextSibling)
                {
                }

                var holderName = string.Empty;
                if (node != null && node.Name == "HolderList")
                {
                    // Only the first holder is used for the display name.
                    var instance = MakeDictionary(node.FirstChild);
                    holderName = 
                        $"{GetDictionaryValue(instance, "Title")} {GetDictionaryValue(instance, "FirstNames")} {GetDictionaryValue(instance, "LastName")}";
                }

                // Builds the same "name with holder at site" shape as ScheduleHolder in
                // EmisExtensions, with blanks for missing parts.
                scheduleInfo.Display = $"{scheduleInfo.Display} with {holderName} at {siteName}";

                // Dictionary.Add throws ArgumentException on a duplicate session id.
                _scheduleParamsCache.Add(scheduleInfo.Id, scheduleInfo);
            }

            return _scheduleParamsCache;
        }

        public static ScheduleInfo GetItem(string scheduleId)
        {
            return GetItem(scheduleId, _scheduleParamsCache);
        }

        /// <summary>
        /// Rebuilds the shared cache from the xml as a side effect before the lookup.
        /// </summary>
        public static ScheduleInfo GetItem(string scheduleId, string xml)
        {
            var dict = MakeCache(xml);
            return GetItem(scheduleId, dict);
        }

        private static ScheduleInfo GetItem(string scheduleId, Dictionary<string, ScheduleInfo> dict)
        {
            if (!dict.TryGetValue(scheduleId, out var scheduleParams))
            {
                return ScheduleInfo.Create(scheduleId);
            }

            return scheduleParams;
        }

        private static Dictionary<string, object> MakeDictionary(XmlNode root)
        {
            var dict = new Dictionary<string, object>();
            for (var node = root?.FirstChild; node != null; node = node.NextSibling)
            {
                // Add throws if two children share a name; each value is the child's inner text.
                dict.Add(node.Name, node.InnerText);
            }

            return dict;
        }

        private static string GetDictionaryValue(IReadOnlyDictionary<string, object> dict, string key)
        {
            if (dict == null)
            {
                return string.Empty;
            }

            return !dict.TryGetValue(key, out var value) 
                ? string.Empty 
                : value.ToString();
        }

    }
}
