// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, its download handlers and multipart
// form sections): real HTTP through System.Net.Http.HttpClient on a background task; the finished
// state (isDone, result, completed) is set on the main thread through PlayerLoop.Post.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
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
        public string sectionName { get; private set; }
        public byte[] sectionData { get; private set; }
        public string fileName { get; private set; }
        public string contentType { get; private set; }

        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal MemoryStream buffer = new MemoryStream();

        public virtual byte[] data { get { return buffer.ToArray(); } }
        public virtual string text { get { return System.Text.Encoding.UTF8.GetString(buffer.ToArray()); } }

        // Where the body is written while it arrives (a file for DownloadHandlerFile).
        internal virtual Stream Open()
        {
            buffer = new MemoryStream();
            return buffer;
        }

        internal virtual void Aborted()
        {
        }

        /// <summary>
        /// The buffer is kept here, so data and text can still be read after Dispose, unlike Unity,
        /// which releases the handler's resources when it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        public bool removeFileOnAbort;
        string path;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        public override byte[] data { get { return null; } }
        public override string text { get { return null; } }

        internal override Stream Open()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            return File.Create(path);
        }

        internal override void Aborted()
        {
            if (removeFileOnAbort && File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D made;

        public Texture2D texture
        {
            get
            {
                if (made == null)
                {
                    made = new Texture2D(2, 2);
                    made.LoadImage(data);
                }
                return made;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return ((DownloadHandlerTexture)www.downloadHandler).texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            var request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerTexture();
            return request;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public int timeout;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool isNetworkError { get { return result == Result.ConnectionError; } }
        public bool isHttpError { get { return result == Result.ProtocolError; } }

        HttpContent content;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            // This stub attaches a DownloadHandlerBuffer in the constructor. Unity creates a
            // request made with this constructor with no download handler; only helpers such as
            // Get attach one.
            downloadHandler = new DownloadHandlerBuffer();
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET");
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var request = new UnityWebRequest(uri, "POST");
            request.content = new FormUrlEncodedContent(formFields);
            return request;
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var request = new UnityWebRequest(uri, "POST");
            var form = new MultipartFormDataContent();
            foreach (var section in multipartFormSections)
            {
                var part = new ByteArrayContent(section.sectionData);
                if (section.contentType != null)
                {
                    part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(section.contentType);
                }
                if (section.fileName != null)
                {
                    form.Add(part, section.sectionName, section.fileName);
                }
                else
                {
                    form.Add(part, section.sectionName);
                }
            }
            request.content = form;
            return request;
        }

        public static string EscapeURL(string s)
        {
            return System.Net.WebUtility.UrlEncode(s);
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        /// <summary>
        /// Sending the same request again here starts a second run that writes into the same
        /// handler and counters. Unity throws InvalidOperationException when a request is sent
        /// twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            op.webRequest = this;
            result = Result.InProgress;
            Task.Run(() => Run(op));
            return op;
        }

        async Task Run(UnityWebRequestAsyncOperation op)
        {
            Result endResult = Result.Success;
            long code = 0;
            string endError = null;
            if (timeout > 0)
            {
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            try
            {
                var message = new HttpRequestMessage(new HttpMethod((method ?? "GET").ToUpperInvariant()), url);
                message.Content = content;
                foreach (var header in headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && content != null)
                    {
                        content.Headers.Remove(header.Key);
                        content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    code = (long)response.StatusCode;
                    long? length = response.Content.Headers.ContentLength;
                    using (var body = await response.Content.ReadAsStreamAsync())
                    using (var target = downloadHandler.Open())
                    {
                        var chunk = new byte[81920];
                        int read;
                        while ((read = await body.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                        {
                            target.Write(chunk, 0, read);
                            downloadedBytes += (ulong)read;
                            downloadProgress = length > 0 ? (float)downloadedBytes / length.Value : 0.5f;
                            op.SetProgress(downloadProgress);
                        }
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        endResult = Result.ProtocolError;
                        endError = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception)
            {
                endResult = Result.ConnectionError;
                endError = aborted ? "User Aborted" : cancel.IsCancellationRequested ? "Request timeout" : "Cannot connect to destination host";
                downloadHandler.Aborted();
            }
            PlayerLoop.Post(() =>
            {
                responseCode = code;
                result = endResult;
                error = endError;
                downloadProgress = 1;
                isDone = true;
                op.Complete();
            });
        }

        public void Abort()
        {
            aborted = true;
            cancel.Cancel();
        }

        public void Dispose()
        {
            content?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
