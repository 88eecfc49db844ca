/*
 * Wraps one HttpClient per instance for JSON web calls. The setters change the timeout, bearer
 * token and default headers, which then apply to every later request from that instance. Each GET
 * or POST also gets its own 10-second cancellation source and throws on a non-success status. Any
 * failure is reported as an InvalidOperationException whose message includes the URL and whose
 * inner exception is the original. The generic forms deserialize the body with case-insensitive
 * names and accept numbers written as strings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BatchPrint.Serivces
{
    /// <summary>
    /// API调用基类
    /// </summary>
    partial class HttpRemoteCall
    {
        /// <summary>
        /// Shared by all methods, so headers and timeout set on it persist across calls on this
        /// instance.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// 设置请求超时时间
        /// </summary>
        /// <param name="seconds">超时时间（秒）</param>
        public void SetTimeout(int seconds)
        {
            // HttpClient rejects a Timeout change once it has sent a request, so call this first.
            // Each request is also bounded by its own 10-second source, so SetTimeout(30) still
            // gives up after 10 seconds of waiting for a response.
            _httpClient.Timeout = TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// 设置Bearer Token认证
        /// </summary>
        /// <param name="token">认证令牌</param>
        public void SetBearerToken(string token)
        {
            // Replaces any earlier Authorization value for all later requests; passing another
            // token switches identity without a new client.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// 设置默认请求头
        /// </summary>
        /// <param name="key">头名称</param>
        /// <param name="value">头值</param>
        public void SetDefaultHeader(string key, string value)
        {
            // Remove comes first because Add on an existing name appends a second value instead of
            // replacing it; Remove on an absent name just returns false.
            _httpClient.DefaultRequestHeaders.Remove(key);
            _httpClient.DefaultRequestHeaders.Add(key, value);
        }

        /// <summary>
        /// 发送GET请求
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>响应结果</returns>
        public async Task<string> GetAsync(string url, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // This source bounds sending and waiting for headers; the caller's token is
                // applied only when reading the body.
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // ResponseHeadersRead returns as soon as headers arrive, so the status is checked
                // before the body is read.
                var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);

                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (TaskCanceledException ex)
            {
                // Cancellations that surface as TaskCanceledException, including the 10-second
                // source firing, are all reported as a timeout.
                throw new InvalidOperationException($"请求超时（URL: {url}）", ex);
            }
            catch (HttpRequestException ex)
            {
                // Raised by EnsureSuccessStatusCode for a non-2xx status, e.g. 404, and by network
                // failures.
                throw new InvalidOperationException($"HTTP请求失败（URL: {url}）", ex);
            }
            catch (Exception ex)
            {
                // Everything else, such as a malformed URL, keeps its original exception as
                // InnerException.
                throw new InvalidOperationException($"运行错误（URL: {url}）", ex);
            }
        }

        /// <summary>
        /// 发送GET请求并反序列化响应
        /// </summary>
        /// <typeparam name="T">响应类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>反序列化后的对象</returns>
        public async Task<T> GetAsync<T>(string url, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync(cancellationToken);

                // System.Text.Json反序列化
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true, // 忽略属性名大小写
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, // 忽略空值
                    NumberHandling = JsonNumberHandling.AllowReadingFromString // 允许从字符串读取数字
                };
                // Case-insensitive matching lets "version" fill Version, and
                // AllowReadingFromString lets "return_code": "0" fill an int. A body of literal
                // null returns null despite the !, and invalid JSON ends in the generic catch.
                return JsonSerializer.Deserialize<T>(content, options)!;
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException($"请求超时（URL: {url}）", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException($"HTTP请求失败（URL: {url}）", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"运行错误（URL: {url}）", ex);
            }
        }

        /// <summary>
        /// 发送POST请求并返回字符串响应
        /// </summary>
        /// <typeparam name="TRequest">请求类型</typeparam>
        /// <typeparam name="TResponse">响应类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="data">请求数据</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>反序列化后的对象</returns>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(string url, TRequest data, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // Serialized with default options, so property names go out exactly as declared in
                // TRequest.
                var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // Without a completion option, PostAsync buffers the whole response, so the
                // 10-second source covers the body too.
                var response = await _httpClient.PostAsync(url, content, timeout.Token);
                response.EnsureSuccessStatusCode();

                var response_json = await response.Content.ReadAsStringAsync(cancellationToken);

                // System.Text.Json反序列化
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true, // 忽略属性名大小写
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, // 忽略空值
                    NumberHandling = JsonNumberHandling.AllowReadingFromString // 允许从字符串读取数字
                };
                // Uses the same reading rules as the GET form; the result can be null when the
                // body is the JSON null.
                return JsonSerializer.Deserialize<TResponse>(response_json, options);
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException($"请求超时（URL: {url}）", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException($"HTTP请求失败（URL: {url}）", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"运行错误（URL: {url}）", ex);
            }
        }

        /// <summary>
        /// 发送POST请求
        /// </summary>
        /// <typeparam name="TRequest">请求类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="data">请求数据</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>响应结果</returns>
        public async Task PostAsync<TRequest>(string url, TRequest data, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await _httpClient.PostAsync(url, content, timeout.Token);
                // Only the status is checked; any response body is left unread.
                response.EnsureSuccessStatusCode();
            }
            catch (TaskCanceledException ex)
            {
                throw new InvalidOperationException($"请求超时（URL: {url}）", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException($"HTTP请求失败（URL: {url}）", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"运行错误（URL: {url}）", ex);
            }
        }
    }
}
