// Stand-in for UnityWebRequest (UnityEngine.Networking) handing on to HttpClient, written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name; sectionData = data; this.fileName = fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Dispose does nothing here, whereas Unity's upload handler releases its native buffer
        /// when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        byte[] received = Array.Empty<byte>();
        public byte[] data => received;
        /// <summary>
        /// This stub always decodes as UTF-8. Unity takes the encoding from the charset in the
        /// response's Content-Type header and uses UTF-8 only when none is given.
        /// </summary>
        public string text => Encoding.UTF8.GetString(received);
        internal void Receive(byte[] bytes) => received = bytes ?? Array.Empty<byte>();
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task<UnityWebRequest.Response> task;
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal sealed class Response { public long code; public byte[] body; public Result result; public string error; }

        const string ApiPrefix = "https://api.cardgame.example";
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequestAsyncOperation> pending = new List<UnityWebRequestAsyncOperation>();
        public static string ApiUrlOverride = Environment.GetEnvironmentVariable("DURAK_API_URL");

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        internal static int PendingCount => pending.Count;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            headers[name] = value ?? string.Empty;
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            string boundary = "----UnityBoundary" + Guid.NewGuid().ToString("N");
            using var body = new MemoryStream();
            void Write(string s) { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            foreach (var section in multipartFormSections ?? new List<IMultipartFormSection>())
            {
                Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + section.sectionName + "\"");
                if (!string.IsNullOrEmpty(section.fileName)) Write("; filename=\"" + section.fileName + "\"");
                Write("\r\n");
                if (!string.IsNullOrEmpty(section.contentType)) Write("Content-Type: " + section.contentType + "\r\n");
                Write("\r\n");
                var data = section.sectionData ?? Array.Empty<byte>();
                body.Write(data, 0, data.Length);
                Write("\r\n");
            }
            Write("--" + boundary + "--\r\n");
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(body.ToArray()) { contentType = "multipart/form-data; boundary=" + boundary },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s);

        /// <summary>
        /// This only starts the HTTP call on a worker task. result, responseCode, error, the
        /// downloaded data and isDone stay unchanged until CompleteFinished runs after the task has
        /// ended, whereas Unity fills them in during its own player loop.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            var message = BuildMessage();
            int seconds = timeout;
            operation.task = Task.Run(() => Execute(message, seconds, abort.Token));
            pending.Add(operation);
            return operation;
        }

        HttpRequestMessage BuildMessage()
        {
            string target = url;
            string over = ApiUrlOverride;
            if (!string.IsNullOrEmpty(over) && target.StartsWith(ApiPrefix, StringComparison.OrdinalIgnoreCase)
                && (target.Length == ApiPrefix.Length || target[ApiPrefix.Length] is '/' or '?' or '#'))
                target = over.TrimEnd('/') + target.Substring(ApiPrefix.Length);
            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), target);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                string type = headers.TryGetValue("Content-Type", out var t) ? t : uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var h in headers)
            {
                if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null && !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        static async Task<Response> Execute(HttpRequestMessage message, int seconds, CancellationToken abortToken)
        {
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(abortToken);
            if (seconds > 0) timer.CancelAfter(TimeSpan.FromSeconds(seconds));
            try
            {
                using (message)
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, timer.Token).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync(timer.Token).ConfigureAwait(false);
                    int code = (int)response.StatusCode;
                    return code >= 400
                        ? new Response { code = code, body = body, result = Result.ProtocolError, error = "HTTP/1.1 " + code + " " + response.ReasonPhrase }
                        : new Response { code = code, body = body, result = Result.Success };
                }
            }
            catch (OperationCanceledException) when (abortToken.IsCancellationRequested)
            {
                return new Response { result = Result.ConnectionError, error = "Request aborted" };
            }
            catch (OperationCanceledException)
            {
                return new Response { result = Result.ConnectionError, error = "Request timeout" };
            }
            catch (Exception e)
            {
                return new Response { result = Result.ConnectionError, error = "Cannot connect to destination host: " + (e.InnerException?.Message ?? e.Message) };
            }
        }

        internal static void CompleteFinished()
        {
            foreach (var op in pending.ToArray())
            {
                if (!op.task.IsCompleted) continue;
                pending.Remove(op);
                var r = op.task.Result;
                var request = op.webRequest;
                request.responseCode = r.code;
                request.result = r.result;
                request.error = r.error;
                if (r.body != null) request.downloadHandler?.Receive(r.body);
                op.done = true;
            }
        }

        internal static void ForgetPending()
        {
            foreach (var op in pending) op.webRequest.abort.Cancel();
            pending.Clear();
        }

        public void Dispose()
        {
            if (operation != null && !operation.isDone) abort.Cancel();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
