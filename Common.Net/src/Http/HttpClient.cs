/*
 * Wraps one System.Net.Http.HttpClient built from this object's settings and adds helpers that
 * turn any object into a text, JSON or form body. The inner client is created by Initialize,
 * called directly or on first use through GetClient, and the settings are read only at that
 * moment, so later changes need another Initialize. The static converters work on their own; the
 * form converter reads public properties through a per-type cache shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Common.Net.Http;

public class HttpClient : IDisposable
{
    #region 公開欄位
    /// <summary>
    /// Shared across threads and instances; each type's property list is computed once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();

    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// 池化連線生命週期
    /// </summary>
    public TimeSpan PooledConnectionLifetime { get; set; } = TimeSpan.FromMinutes(15);
    /// <summary>
    /// 池化連線閒置逾時
    /// </summary>
    public TimeSpan PooledConnectionIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// 自動轉址上限
    /// </summary>
    public int MaxAutomaticRedirections { get; set; } = 10;
    /// <summary>
    /// 逾時秒數
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
    public SocketsHttpHandler? SocketsHttpHandler { get; set; }
    public Uri? BaseAddress { get; set; }
    public AuthenticationHeaderValue? AuthenticationHeaderValue { get; set; }
    public System.Net.Http.HttpClient? Client { get; set; }
    #endregion

    private System.Net.Http.HttpClient GetClient()
    {
        // Initializes lazily on the first request; a Client assigned directly is used as is and
        // the settings here are ignored.
        if (Client == null)
        {
            Initialize();
        }
        return Client ?? throw new InvalidOperationException("HttpClient is not initialized. Call Initialize or set Client.");
    }

    #region Initialize
    public HttpClient Initialize()
    {
        // A supplied handler is used unchanged; the lifetime, idle timeout and redirect settings
        // apply only to a handler created here.
        var handler = SocketsHttpHandler ?? new SocketsHttpHandler
        {
            PooledConnectionLifetime = PooledConnectionLifetime,
            PooledConnectionIdleTimeout = PooledConnectionIdleTimeout,
            MaxAutomaticRedirections = MaxAutomaticRedirections,
        };
        Client?.Dispose();
        // The second argument lets the client dispose the handler only when it was created here,
        // so a supplied handler survives Dispose and reinitialization; a created handler is not
        // stored, so each Initialize makes a new connection pool.
        Client = new System.Net.Http.HttpClient(handler, SocketsHttpHandler == null)
        {
            Timeout = Timeout
        };
        if (BaseAddress != null)
        {
            Client.BaseAddress = BaseAddress;
        }
        if (AuthenticationHeaderValue != null)
        {
            Client.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue;
        }
        return this;
    }
    #endregion
    #region Head Async
    public async Task<HttpResponseMessage> HeadAsync(string requestUri)
    {
        // The request is disposed once the response arrives; the returned response is the caller's
        // to dispose.
        using var request = new HttpRequestMessage(HttpMethod.Head, requestUri);
        return await GetClient().SendAsync(request).ConfigureAwait(false);
    }
    #endregion
    #region Get Async
    public Task<string> GetStringAsync(string requestUri)
    {
        return GetClient().GetStringAsync(requestUri);
    }
    public Task<HttpResponseMessage> GetAsync(string requestUri)
    {
        return GetClient().GetAsync(requestUri);
    }
    public async Task<HttpResponseMessage> GetAsTextAsync(string requestUri, object? param = null)
    {
        // A GET with a body needs a hand-built request, because HttpClient.GetAsync takes no
        // content.
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri)
        {
            Content = ToStringTextContent(param)
        };
        return await GetClient().SendAsync(request).ConfigureAwait(false);
    }
    public async Task<HttpResponseMessage> GetAsFormAsync(string requestUri, object? param = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri)
        {
            Content = ToFormUrlEncodedContent(param)
        };
        return await GetClient().SendAsync(request).ConfigureAwait(false);
    }
    #endregion
    #region Post Async
    public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
    {
        return GetClient().PostAsync(requestUri, content);
    }
    public Task<HttpResponseMessage> PostAsTextAsync(string requestUri, object? param = null)
    {
        return PostAsync(requestUri, ToStringTextContent(param));
    }
    public Task<HttpResponseMessage> PostAsJsonAsync(string requestUri, object? param = null)
    {
        return PostAsync(requestUri, ToStringJsonContent(param));
    }
    public Task<HttpResponseMessage> PostAsFormAsync(string requestUri, object? param = null)
    {
        return PostAsync(requestUri, ToFormUrlEncodedContent(param));
    }
    #endregion
    #region Put Async
    public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content)
    {
        return GetClient().PutAsync(requestUri, content);
    }
    public Task<HttpResponseMessage> PutAsTextAsync(string requestUri, object? param = null)
    {
        return PutAsync(requestUri, ToStringTextContent(param));
    }
    public Task<HttpResponseMessage> PutAsJsonAsync(string requestUri, object? param = null)
    {
        return PutAsync(requestUri, ToStringJsonContent(param));
    }
    public Task<HttpResponseMessage> PutAsFormAsync(string requestUri, object? param = null)
    {
        return PutAsync(requestUri, ToFormUrlEncodedContent(param));
    }
    #endregion
    #region Delete Async
    public Task<HttpResponseMessage> DeleteAsync(string requestUri)
    {
        return GetClient().DeleteAsync(requestUri);
    }
    public async Task<HttpResponseMessage> DeleteAsTextAsync(string requestUri, object? param = null)
    {
        // A DELETE with a body likewise goes through SendAsync, since DeleteAsync takes no
        // content.
        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri)
        {
            Content = ToStringTextContent(param)
        };
        return await GetClient().SendAsync(request).ConfigureAwait(false);
    }
    public async Task<HttpResponseMessage> DeleteAsFormAsync(string requestUri, object? param = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri)
        {
            Content = ToFormUrlEncodedContent(param)
        };
        return await GetClient().SendAsync(request).ConfigureAwait(false);
    }
    #endregion
    #region Content Converter
    public static StringContent ToStringTextContent(object? param)
    {
        // Uses the object's ToString, so null sends an empty UTF-8 text/plain body and 42 sends
        // "42".
        var text = param?.ToString() ?? string.Empty;
        return new StringContent(text, Encoding.UTF8, "text/plain");
    }

    public static StringContent ToStringJsonContent(object? param)
    {
        if (param == null)
        {
            return new StringContent(string.Empty, Encoding.UTF8, "application/json");
        }
        // A string is taken as ready-made JSON and sent unchanged rather than serialized into a
        // quoted string, e.g. {"a":1} stays as it is.
        if (param is string text)
        {
            return new StringContent(text, Encoding.UTF8, "application/json");
        }
        // Other objects go through System.Text.Json with default options, so property names keep
        // their C# casing, e.g. new { Id = 1 } becomes {"Id":1}.
        var json = JsonSerializer.Serialize(param);
        return new StringContent(json, Encoding.UTF8, "application/json");
    }

    public static IEnumerable<KeyValuePair<string, string?>>? ToKeyValuePairs(object? param)
    {
        if (param == null)
        {
            return null;
        }
        // Only public instance properties without index parameters are used, since reading an
        // indexer needs arguments.
        var properties = PropertyCache.GetOrAdd(param.GetType(), type =>
            type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0)
                .ToArray());
        // The sequence is lazy: property values are read and turned into strings when it is
        // enumerated, not when this returns, and null values stay null.
        return properties.Select(p => new KeyValuePair<string, string?>(p.Name, p.GetValue(param)?.ToString()));
    }

    public static FormUrlEncodedContent ToFormUrlEncodedContent(object? param)
    {
        // A sequence of string key/value pairs, such as a string dictionary, is sent as given;
        // anything else is flattened by its properties, and null gives an empty form.
        IEnumerable<KeyValuePair<string, string?>> pairs = param is IEnumerable<KeyValuePair<string, string?>> dictParam
            ? dictParam
            : ToKeyValuePairs(param) ?? Enumerable.Empty<KeyValuePair<string, string?>>();
        // Null values become empty strings, e.g. new { Name = "a", Age = (int?)null } is sent as
        // Name=a&Age=.
        return new FormUrlEncodedContent(pairs.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value ?? string.Empty)));
    }
    #endregion

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the inner client also disposes its handler when Initialize created it.
            Client?.Dispose();
        }
    }
}
