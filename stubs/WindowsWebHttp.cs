// Stands in for the Windows Runtime's Windows.Web.Http (HttpClient, HttpResponseMessage, the
// response content) and Windows.Web.Http.Filters (HttpBaseProtocolFilter), handed on to
// System.Net.Http.
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using NetHttp = System.Net.Http;

namespace Windows.Web.Http.Filters
{
    public enum HttpCookieUsageBehavior
    {
        Default,
        NoCookies,
    }

    /// <summary>
    /// Only Default and NoCache exist here, while the Windows Runtime enum also has MostRecent and
    /// OnlyFromCache.
    /// </summary>
    public enum HttpCacheReadBehavior
    {
        Default,
        NoCache,
    }

    public enum HttpCacheWriteBehavior
    {
        Default,
        NoCache,
    }

    public sealed class HttpCacheControl
    {
        public HttpCacheReadBehavior ReadBehavior { get; set; }

        public HttpCacheWriteBehavior WriteBehavior { get; set; }
    }

    /// <summary>
    /// Owns the System.Net.Http handler that the clients built on it send through.
    /// </summary>
    public sealed class HttpBaseProtocolFilter : IDisposable
    {
        private HttpCookieUsageBehavior _cookieUsageBehavior;

        internal NetHttp.HttpClientHandler Handler { get; } = new NetHttp.HttpClientHandler();

        public HttpCookieUsageBehavior CookieUsageBehavior
        {
            get => _cookieUsageBehavior;
            set
            {
                // The handler takes this only before its first request.
                Handler.UseCookies = value != HttpCookieUsageBehavior.NoCookies;
                _cookieUsageBehavior = value;
            }
        }

        public HttpCacheControl CacheControl { get; } = new HttpCacheControl();

        public void Dispose()
        {
            Handler.Dispose();
        }
    }
}

namespace Windows.Web.Http.Headers
{
    public sealed class HttpMediaTypeHeaderValue
    {
        internal HttpMediaTypeHeaderValue(string mediaType)
        {
            MediaType = mediaType;
        }

        public string MediaType { get; }
    }

    public sealed class HttpContentHeaderCollection
    {
        internal HttpContentHeaderCollection(NetHttp.Headers.HttpContentHeaders headers)
        {
            var mediaType = headers?.ContentType?.MediaType;
            ContentType = mediaType == null ? null : new HttpMediaTypeHeaderValue(mediaType);
        }

        /// <summary>
        /// Null when the response has no Content-Type.
        /// </summary>
        public HttpMediaTypeHeaderValue ContentType { get; }
    }
}

namespace Windows.Web.Http
{
    public sealed class HttpClient : IDisposable
    {
        private readonly HttpBaseProtocolFilter _filter;
        private readonly NetHttp.HttpClient _client;

        /// <summary>
        /// The filter stays the caller's: disposing the client does not dispose it.
        /// </summary>
        public HttpClient(HttpBaseProtocolFilter filter)
        {
            _filter = filter ?? throw new ArgumentNullException(nameof(filter));
            _client = new NetHttp.HttpClient(filter.Handler, disposeHandler: false);
        }

        public async Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using (var request = new NetHttp.HttpRequestMessage(NetHttp.HttpMethod.Get, uri))
            {
                if (_filter.CacheControl.ReadBehavior == HttpCacheReadBehavior.NoCache
                    || _filter.CacheControl.WriteBehavior == HttpCacheWriteBehavior.NoCache)
                {
                    request.Headers.CacheControl = new NetHttp.Headers.CacheControlHeaderValue { NoCache = true };
                }

                // The whole body is read before this returns, as the Windows Runtime client does.
                var response = await _client.SendAsync(request).ConfigureAwait(false);
                return new HttpResponseMessage(response);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        private readonly NetHttp.HttpResponseMessage _response;

        internal HttpResponseMessage(NetHttp.HttpResponseMessage response)
        {
            _response = response;
            Content = new HttpResponseContent(response.Content);
        }

        public bool IsSuccessStatusCode => _response.IsSuccessStatusCode;

        public IHttpContent Content { get; }

        public void Dispose()
        {
            _response.Dispose();
        }
    }

    public interface IHttpContent
    {
        HttpContentHeaderCollection Headers { get; }

        Task<string> ReadAsStringAsync();

        Task WriteToStreamAsync(IOutputStream outputStream);
    }

    internal sealed class HttpResponseContent : IHttpContent
    {
        private readonly NetHttp.HttpContent _content;

        public HttpResponseContent(NetHttp.HttpContent content)
        {
            _content = content;
            Headers = new HttpContentHeaderCollection(content?.Headers);
        }

        public HttpContentHeaderCollection Headers { get; }

        public Task<string> ReadAsStringAsync()
        {
            return _content == null ? Task.FromResult("") : _content.ReadAsStringAsync();
        }

        public async Task WriteToStreamAsync(IOutputStream outputStream)
        {
            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));
            if (_content == null)
                return;

            using (var body = await _content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await outputStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                }
            }
            await outputStream.FlushAsync().ConfigureAwait(false);
        }
    }
}
