/*
 * Sends authenticated HTTP requests to a device and turns each outcome into an HttpResult rather
 * than a thrown exception. Each call builds a fresh HttpWebRequest with no proxy, a JSON content
 * type and a Basic Authorization header. That header comes from the user name and password read
 * from the settings file when the wrapper is created. A linked cancellation source aborts the
 * request when the caller's token fires or a deadline passes; the abort then becomes a failed
 * result. GetAsync and PostAsync strip NUL characters and deserialize the body with
 * JavaScriptSerializer, while SendCustomRequestAsync returns the body as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using STMTCPClient.DB;

namespace FirmwareUpdater.Communication
{
    // ==================== HTTP 请求结果 ====================
    public class HttpResult<T>
    {
        /// <summary>
        /// True only when a response body was read and, for the typed calls, parsed; failures fill
        /// ErrorMessage instead.
        /// </summary>
        public bool IsSuccess { get; set; }
        public T Data { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Set on failures that come from a WebException and on SendCustomRequestAsync success. It
        /// stays at the enum default 0 on GetAsync and PostAsync success and on other exceptions.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
        public string RawContent { get; set; }  // 原始响应内容
    }

    // ==================== 基础 HTTP 客户端包装 ====================
    public class HttpClientWrapper : IDisposable
    {
        private readonly JavaScriptSerializer _serializer;
        /// <summary>
        /// Sets the deadline of PostAsync and SendCustomRequestAsync; GetAsync uses its own fixed
        /// 1000 ms.
        /// </summary>
        private readonly int _timeoutSeconds;
        private bool _disposed;

        // 认证信息：设置文件（LanguageHelper 打开的 ini）[Device] 节的 UserName、Password，缺省为固定值
        private readonly string _username = IniHelper.Read("Device", "UserName", "admin", 255);
        /// <summary>
        /// These are read once per instance, so a changed file affects only wrappers created
        /// afterwards.
        /// </summary>
        private readonly string _password = IniHelper.Read("Device", "Password", "<device-password>", 255);

        public HttpClientWrapper(int timeoutSeconds = 2)
        {
            _timeoutSeconds = timeoutSeconds;
            // One serializer is shared by all calls on this instance.
            _serializer = new JavaScriptSerializer();
        }

        #region GET 请求

        public async Task<HttpResult<T>> GetAsync<T>(string url, CancellationToken token)
        {
            try
            {
                // WebRequest.Create throws for a malformed URL, and the general catch below
                // reports that as a failed result.
                var request = (HttpWebRequest)WebRequest.Create(url);

                // 超时机制，确保无法连接的设备能够及时关闭请求并返回失败
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(1000);
                // The request is aborted after 1000 ms whatever request.Timeout says, or when the
                // caller cancels. The abort surfaces as a WebException and becomes a failed result.
                using var registration = cts.Token.Register(() => request.Abort());

                // With no proxy the request goes straight to the device address and skips system
                // proxy lookup.
                request.Proxy = null;
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Timeout = 2000;

                // The credentials are joined as user:password and Base64-encoded from ASCII, so
                // a:b becomes YTpi. Characters outside ASCII turn into question marks before
                // encoding.
                string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));
                request.Headers["Authorization"] = "Basic " + authInfo;

                // A non-success status code throws a WebException here rather than returning a
                // response, so this block sees only successful replies.
                using (var response = await request.GetResponseAsync() as HttpWebResponse)
                {
                    if (response == null)
                    {
                        return new HttpResult<T>
                        {
                            IsSuccess = false,
                            ErrorMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_Http_Null
                        };
                    }

                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string content = await reader.ReadToEndAsync();

                        // 清理响应内容中的null字符，确保JSON解析正确
                        content = content.Replace("\0", "").Trim('\0');

                        // A body that is empty after NUL removal, such as one made only of NUL
                        // bytes, is a failure rather than a default value.
                        if (string.IsNullOrEmpty(content))
                        {
                            return new HttpResult<T>
                            {
                                IsSuccess = false,
                                ErrorMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_Http_Null1
                            };
                        }

                        // 优先使用 Dictionary 反序列化，失败后再回退到具体类型，提高兼容性
                        if (typeof(T) == typeof(Dictionary<string, object>))
                        {
                            // For a Dictionary T, a failed parse is swallowed and falls through to
                            // the generic call below, which parses the same text again. If that
                            // also throws, the outer catch turns it into a failed result.
                            try
                            {
                                var dict = _serializer.Deserialize<Dictionary<string, object>>(content);
                                // The double cast is needed because the compiler cannot convert a
                                // Dictionary straight to the type parameter; the typeof check
                                // above guarantees it holds.
                                return new HttpResult<T>
                                {
                                    IsSuccess = true,
                                    Data = (T)(object)dict,
                                    RawContent = content
                                };
                            }
                            catch
                            {
                                // 如果失败，继续尝试其他解析方式
                            }
                        }

                        // 通用类型反序列化，支持强类型对象解析
                        T data = _serializer.Deserialize<T>(content);
                        return new HttpResult<T>
                        {
                            IsSuccess = true,
                            Data = data,
                            RawContent = content
                        };
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException carries a response for HTTP error statuses but none for timeouts,
                // aborts or refused connections. Those are reported with InternalServerError.
                var response = ex.Response as HttpWebResponse;
                string errorContent = "";

                // The error body goes to RawContent. Any failure while reading it is ignored, so
                // the original exception's message still reaches the caller.
                try
                {
                    if (response != null)
                    {
                        using (var stream = response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            errorContent = reader.ReadToEnd();
                        }
                    }
                }
                catch 
                { 
                }

                return new HttpResult<T>
                {
                    IsSuccess = false,
                    StatusCode = response?.StatusCode ?? HttpStatusCode.InternalServerError,
                    ErrorMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http1}: {ex.Message}",
                    RawContent = errorContent
                };
            }
            catch (Exception ex)
            {
                return new HttpResult<T>
                {
                    IsSuccess = false,
                    ErrorMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http}: {ex.Message}"
                };
            }
        }

        #endregion

        #region POST 请求

        public async Task<HttpResult<T>> PostAsync<T>(string url, object data, CancellationToken token)
        {
            try
            {
                // 序列化请求数据
                string json = _serializer.Serialize(data);
                // ContentLength gets the UTF-8 byte count, not the character count, so non-ASCII
                // text is sized correctly.
                byte[] byteData = Encoding.UTF8.GetBytes(json);

                var request = (HttpWebRequest)WebRequest.Create(url);

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The deadline is timeoutSeconds from the constructor, 2 s by default, and it
                // covers both writing the body and reading the reply.
                cts.CancelAfter(_timeoutSeconds * 1000);
                using var registration = cts.Token.Register(() => request.Abort());

                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = _timeoutSeconds * 1000;
                request.Proxy = null;
                // HttpWebRequest needs ContentLength before the request stream is opened below,
                // and the stream must then receive exactly that many bytes.
                request.ContentLength = byteData.Length;

                string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));
                request.Headers["Authorization"] = "Basic " + authInfo;

                using (var stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(byteData, 0, byteData.Length);
                }

                using (var response = await request.GetResponseAsync() as HttpWebResponse)
                {
                    if (response == null)
                    {
                        return new HttpResult<T>
                        {
                            IsSuccess = false,
                            ErrorMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_Http_Null ?? ""
                        };
                    }

                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string content = await reader.ReadToEndAsync();
                        content = content.Replace("\0", "").Trim('\0');

                        // Unlike GetAsync, there is no empty-body check and no Dictionary
                        // fallback; a body that does not parse throws into the general catch.
                        T result = _serializer.Deserialize<T>(content);

                        return new HttpResult<T>
                        {
                            IsSuccess = true,
                            Data = result,
                            RawContent = content
                        };
                    }
                }
            }
            catch (WebException ex)
            {
                // The error response is disposed without its body being read, so RawContent stays
                // null on this path.
                using var response = ex.Response as HttpWebResponse;

                return new HttpResult<T>
                {
                    IsSuccess = false,
                    StatusCode = response?.StatusCode ?? HttpStatusCode.InternalServerError,
                    ErrorMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http1}: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new HttpResult<T>
                {
                    IsSuccess = false,
                    ErrorMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http}: " + ex.Message
                };
            }
        }

        #endregion

        #region 自定义请求

        public async Task<HttpResult<string>> SendCustomRequestAsync(
            string method,
            string url,
            Dictionary<string, string> headers = null,
            string content = null,
            CancellationToken token = default)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(_timeoutSeconds * 1000);
                using var registration = cts.Token.Register(() => request.Abort());

                // method is passed through as given, and only POST and PUT send a body.
                request.Method = method;
                request.ContentType = "application/json";
                request.Timeout = _timeoutSeconds * 1000;
                request.Proxy = null;

                string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));
                request.Headers["Authorization"] = "Basic " + authInfo;

                // 添加自定义请求头
                if (headers != null)
                {
                    // Custom headers are applied after Authorization, so a header with that name
                    // replaces the Basic credentials. Restricted headers such as Content-Type
                    // cannot be set through this collection; they throw, and the general catch
                    // reports that.
                    foreach (var header in headers)
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }

                // Content for any other method, such as GET, is dropped. The comparison is
                // case-sensitive, so "post" sends no body.
                if (!string.IsNullOrEmpty(content) && (method == "POST" || method == "PUT"))
                {
                    byte[] byteData = Encoding.UTF8.GetBytes(content);
                    request.ContentLength = byteData.Length;
                    using (var stream = await request.GetRequestStreamAsync())
                    {
                        await stream.WriteAsync(byteData, 0, byteData.Length);
                    }
                }

                using (var response = await request.GetResponseAsync() as HttpWebResponse)
                {
                    if (response == null)
                    {
                        return new HttpResult<string>
                        {
                            IsSuccess = false,
                            ErrorMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_Http_Null ?? ""
                        };
                    }

                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string responseContent = await reader.ReadToEndAsync();
                        responseContent = responseContent.Replace("\0", "").Trim('\0');

                        // The raw text is returned together with the status code; no JSON parsing
                        // happens on this path.
                        return new HttpResult<string>
                        {
                            IsSuccess = true,
                            Data = responseContent,
                            StatusCode = response.StatusCode
                        };
                    }
                }
            }
            catch (WebException ex)
            {
                using var response = ex.Response as HttpWebResponse;
                // Messages here are the bare exception text, without the localized prefix used by
                // GetAsync and PostAsync.
                return new HttpResult<string>
                {
                    IsSuccess = false,
                    StatusCode = response?.StatusCode ?? HttpStatusCode.InternalServerError,
                    ErrorMessage = ex.Message
                };
            }
            catch (Exception ex)
            {
                return new HttpResult<string>
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        #endregion

        /// <summary>
        /// The wrapper holds no open resources between calls, so disposal only records the flag;
        /// the methods do not check it and keep working afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
        }
    }
}
