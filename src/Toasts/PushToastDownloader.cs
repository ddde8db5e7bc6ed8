/*
 * Fetches pushed notifications as a JSON array from a source URL, which an environment variable
 * can override, and turns each object into a PushToastData. Entries without a GUID, start date,
 * end date or non-blank title are dropped, and the rest are ordered by start date. Any entry with
 * an image URL has its image downloaded to a new temp file while it is converted.
 */
using GaldaBex.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Json;
using GaldaBex.Boundaries;
using System.IO;

namespace GaldaBex.Toasts
{
    class PushToastDownloader
    {
        private IHttpClient _httpClient;

        public PushToastDownloader(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<IEnumerable<PushToastData>> GetToastDataAsync()
        {
            var uriBuilder = new UriBuilder(GetSourceUrl());
            // Setting Query replaces any query string the source URL carried, and the request
            // always asks for the en-US locale along with the anonymous ID.
            uriBuilder.Query = "locale=en-US" + "&guid=" + UserInfo.GetAnonymousId();
            var uri = new Uri(uriBuilder.ToString());

            var jsonToasts = await _httpClient.GetJsonArrayAsync(uri).ConfigureAwait(false);

            // The query is deferred, so nothing is converted until the caller enumerates it. The
            // orderby clause then converts every entry, downloading its image, before the first
            // result comes back.
            return from jv in jsonToasts
                   where jv.ValueType == JsonValueType.Object
                   let jo = jv.GetObject()
                   let td = ToastDataFromJson(jo)
                   where td != null
                   orderby td.StartDate
                   select td;
        }

        private static Uri GetSourceUrl()
        {
            var url = Environment.GetEnvironmentVariable("CYRELIN_NOTIFICATION_SOURCE_URL");
            // The override is used only when it parses as an absolute URI; otherwise the built-in
            // endpoint applies.
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out Uri result))
            {
                return result;
            }

            return new Uri("https://notifications.example/api/v1/companion/notifications");
        }

        private PushToastData ToastDataFromJson(JsonObject jo)
        {
            var uuid = JSONUtils.GetGuidFromJson(jo, "uuid");
            if (!uuid.HasValue) return null;

            var startDate = JSONUtils.GetDateTimeFromJson(jo, "start_date");
            if (!startDate.HasValue) return null;

            var endDate = JSONUtils.GetDateTimeFromJson(jo, "end_date");
            if (!endDate.HasValue) return null;

            var title = JSONUtils.GetStringFromJson(jo, "title");
            if (string.IsNullOrWhiteSpace(title)) return null;

            var vendorList = JSONUtils.GetStringArrayFromJson(jo, "vendors");
            var cultInfo = JSONUtils.GetCultureInfoFromJson(jo, "locale");
            var body = JSONUtils.GetStringFromJson(jo, "body");
            // This blocks on the download, so a download failure escapes as an AggregateException
            // from this conversion and therefore from the caller's enumeration.
            var imagePath = GetImageFromJsonAsync(jo, "image_url").Result;
            var url = JSONUtils.GetUriFromJson(jo, "url");
            var buttonText = JSONUtils.GetStringFromJson(jo, "button_text");

            return new PushToastData()
            {
                UUID = (Guid)uuid,
                Locale = cultInfo,
                StartDate = (DateTime)startDate,
                EndDate = (DateTime)endDate,
                Title = title,
                Body = body,
                ImagePath = imagePath,
                ButtonText = buttonText,
                Url = url,
                TargetVendors = vendorList.ToList()
            };
        }

        private async Task<string> GetImageFromJsonAsync(JsonObject jo, string name)
        {
            var uri = JSONUtils.GetUriFromJson(jo, name);
            if (uri == null)
                return null;

            // GetTempFileName creates an empty, uniquely named file that the download then writes
            // into, and its path becomes ImagePath.
            var localPath = Path.GetTempFileName();
            await _httpClient.DownloadFileAsync(uri, localPath).ConfigureAwait(false);
            return localPath;
        }
    }

    class PushToastData
    {
        public Guid UUID;
        public CultureInfo Locale;
        public DateTime StartDate;
        public DateTime EndDate;
        public string Title;
        public string Body;
        public string ImagePath;
        public Uri Url;
        public string ButtonText;
        public List<string> TargetVendors;
    }
}
