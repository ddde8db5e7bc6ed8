/*
 * Wraps the Windows.Web.Http client for the IHttpClient calls: one download writes a response body
 * to a local file, and one fetch returns a parsed JSON array. The constructor sets up a filter
 * that sends no cookies and neither reads nor writes the HTTP cache, so each call goes to the
 * network. Both calls turn every failure into a plain result (false or an empty array) and never
 * throw. The filter and client are created together and disposed together.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace GaldaBex.Boundaries
{
    internal class HttpClient : IDisposable, IHttpClient
    {
        HttpBaseProtocolFilter _httpFilter;
        Windows.Web.Http.HttpClient _httpClient;

        public HttpClient()
        {
            _httpFilter = new HttpBaseProtocolFilter();
            _httpFilter.CookieUsageBehavior = HttpCookieUsageBehavior.NoCookies;
            _httpFilter.CacheControl.ReadBehavior = HttpCacheReadBehavior.NoCache;
            _httpFilter.CacheControl.WriteBehavior = HttpCacheWriteBehavior.NoCache;
            _httpClient = new Windows.Web.Http.HttpClient(_httpFilter);
        }

        public void Dispose()
        {
            // The client is disposed before the filter that it was built on.
            _httpClient.Dispose();
            _httpFilter.Dispose();
        }

        public async Task<bool> DownloadFileAsync(Uri url, string localPath)
        {
            try
            {
                // Creates any missing parent folders; an existing folder is left alone.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                // The file is created only after a successful response, so a failed or
                // non-success download leaves an existing file as it was.
                using (HttpResponseMessage response = await _httpClient.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    // File.Create truncates any existing file, so from here on the old content is
                    // gone even if the copy that follows throws.
                    using (FileStream fileStream = File.Create(localPath))
                    {
                        await response.Content.WriteToStreamAsync(fileStream.AsOutputStream());
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // Network, I/O and folder-creation exceptions all end here as false.
                return false;
            }
        }

        public async Task<JsonArray> GetJsonArrayAsync(Uri url)
        {
            // Every failure path returns this fresh empty array, so callers cannot tell a failure
            // from an empty list.
            JsonArray jsonArray = new JsonArray();
            string strValue = "";
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return jsonArray;
                    }

                    // A response with no Content-Type gives null here, and Equals(null) is false,
                    // so such a response yields the empty array. MediaType excludes parameters, so
                    // "application/json; charset=utf-8" still passes.
                    string mediatype = response.Content.Headers.ContentType?.MediaType;
                    if (!"application/json".Equals(mediatype, StringComparison.OrdinalIgnoreCase))
                    {
                        return jsonArray;
                    }

                    strValue = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                return jsonArray;
            }

            JsonArray json;
            // A body that is valid JSON but not an array, such as {"a":1}, fails TryParse and also
            // yields the empty array.
            if (!JsonArray.TryParse(strValue, out json))
            {
                return jsonArray;
            }

            return json;
        }
    }
}
