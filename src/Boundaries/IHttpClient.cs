/*
 * Abstracts the HTTP calls for downloading files and fetching JSON arrays; HttpClient implements
 * it.
 */
using System;
using Windows.Data.Json;
using System.Threading.Tasks;

namespace GaldaBex.Boundaries
{
    internal interface IHttpClient
    {
        Task<bool> DownloadFileAsync(Uri url, string localPath);

        Task<JsonArray> GetJsonArrayAsync(Uri url);
    }
}
