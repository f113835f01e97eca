// Stand-in for the identity server (stubs/OrgServer): the HTTP listener, its routes and the helpers the
// endpoints share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace OrgServer
{
    /// <summary>
    /// What an endpoint answers: an HTTP status and a body (a DataContract object sent as JSON, or
    /// bytes sent as they are, of ContentType).
    /// </summary>
    internal class Answer
    {
        public Answer(int status, object body)
        {
            this.Status = status;
            this.Body = body;
        }

        public int Status { get; }

        public object Body { get; }

        public string ContentType { get; set; }
    }

    /// <summary>
    /// Serves one request at a time on 127.0.0.1, routing by method and path.
    /// </summary>
    internal class HttpServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<HttpListenerRequest, Answer>> routes = new Dictionary<string, Func<HttpListenerRequest, Answer>>();

        public HttpServer(int port)
        {
            this.BaseUrl = $"http://127.0.0.1:{port}";
            this.listener.Prefixes.Add(this.BaseUrl + "/");
        }

        public string BaseUrl { get; }

        public void Add(string method, string path, Func<HttpListenerRequest, Answer> handler)
        {
            this.routes[method + " " + path] = handler;
        }

        public void Run()
        {
            this.listener.Start();
            Console.WriteLine($"OrgServer listening on {this.BaseUrl}/");
            while (true)
            {
                var context = this.listener.GetContext();
                if (context.Request.HttpMethod == "POST" && context.Request.Headers["Content-Length"] == null && context.Request.Headers["Transfer-Encoding"] == null)
                {
                    // The listener has already answered 411 Length Required to a POST without a length.
                    Console.WriteLine($"POST {context.Request.Url.AbsolutePath} without Content-Length: not handled");
                    continue;
                }

                Answer answer;
                try
                {
                    answer = this.routes.TryGetValue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, out var handler)
                        ? handler(context.Request)
                        : Error(404, "not_found", $"No endpoint {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{context.Request.Url.AbsolutePath} failed: {ex}");
                    answer = Error(500, "server_error", ex.Message);
                }

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {answer.Status}");
                try
                {
                    var bytes = answer.Body as byte[] ?? Encoding.UTF8.GetBytes(Json.Write(answer.Body));
                    context.Response.StatusCode = answer.Status;
                    context.Response.ContentType = answer.ContentType ?? "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException)
                {
                    // The client left, or the listener answered the request itself.
                    Console.WriteLine($"{context.Request.Url.AbsolutePath}: no answer sent ({ex.Message})");
                }
            }
        }

        public static Answer Error(int status, string error, string description)
        {
            return new Answer(status, new ErrorReply { Error = error, ErrorDescription = description });
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads an application/x-www-form-urlencoded body.
        /// </summary>
        public static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            return ReadBody(request)
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => Unescape(x[0]), x => x.Length > 1 ? Unescape(x[1]) : string.Empty);
        }

        private static string Unescape(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }

    [DataContract]
    internal class ErrorReply
    {
        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }
    }

    internal static class Json
    {
        public static string Write(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }

    internal static class Secrets
    {
        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

        /// <summary>
        /// A random URL-safe token of 32 bytes.
        /// </summary>
        public static string NewToken()
        {
            var bytes = new byte[32];
            Random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// A random six-digit code, as sent by SMS or email.
        /// </summary>
        public static string NewCode()
        {
            var bytes = new byte[4];
            Random.GetBytes(bytes);
            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
        }
    }
}
