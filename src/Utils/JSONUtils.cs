/*
 * Typed readers for one named member of a Windows.Data.Json JsonObject. When the member is
 * missing, has the wrong JSON type or fails to parse, they return null or an empty sequence
 * instead of throwing. The Guid, Uri, DateTime and culture readers all go through
 * GetStringFromJson, so a number or boolean value counts as missing.
 */
#region includes

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.Data.Json;

#endregion

namespace GaldaBex.Utils
{
    class JSONUtils
    {
        public static string GetStringFromJson(JsonObject jo, string name)
        {
            IJsonValue v;
            // A JSON null value has ValueType Null rather than String, so it also yields null.
            if(!jo.TryGetValue(name, out v) || v.ValueType != JsonValueType.String)
            {
                return null;
            }

            return v.GetString();
        }

        public static Guid? GetGuidFromJson(JsonObject jo, string name)
        {
            Guid g;
            // A missing string becomes "", which TryParse rejects, so null is returned. Text like
            // "not-a-guid" also gives null.
            if (Guid.TryParse(GetStringFromJson(jo, name) ?? "", out g))
            {
                return g;
            }

            return null;
        }

        public static Uri GetUriFromJson(JsonObject jo, string name)
        {
            string s = GetStringFromJson(jo, name);
            if (s == null)
            {
                return null;
            }

            Uri un;
            try
            {
                // A string the Uri constructor rejects throws UriFormatException, which is turned
                // into null below.
                un = new Uri(s);
            }
            catch (UriFormatException)
            {
                return null;
            }

            return un;
        }

        public static DateTime? GetDateTimeFromJson(JsonObject jo, string name)
        {
            DateTime dt;
            // DateTime.TryParse uses the current culture, so the same text can give different
            // dates, or fail, on machines with different regional settings.
            if (DateTime.TryParse(GetStringFromJson(jo, name) ?? "", out dt))
            {
                return dt;
            }

            return null;
        }

        public static CultureInfo GetCultureInfoFromJson(JsonObject jo, string name)
        {
            string s = GetStringFromJson(jo, name);
            if (s == null)
            {
                return null;
            }

            CultureInfo c;

            try
            {
                c = new CultureInfo(s);
            }
            catch(CultureNotFoundException)
            {
                return null;
            }

            return c;
        }

        public static IEnumerable<String> GetStringArrayFromJson(JsonObject jo, string name)
        {
            IJsonValue v;
            if (!jo.TryGetValue(name, out v) || v.ValueType != JsonValueType.Array)
            {
                return Enumerable.Empty<String>();
            }

            // Non-string elements are skipped, so ["a", 1, "b"] yields "a" and "b". The query is
            // lazy and runs each time the result is enumerated.
            return v.GetArray().Where(jav => jav.ValueType == JsonValueType.String).Select(jav => jav.GetString());
        }
    }
}
