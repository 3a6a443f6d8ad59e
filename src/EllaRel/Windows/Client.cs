/*
 * Talks to the server's JSON API over HTTP(S) and turns its answers and failures into typed
 * results. Send and Remote both go through Request, which posts a JSON body when one is given,
 * shares one cookie container across calls, and hands the open response to a reader delegate.
 * Remote also accepts binary frame or video packets, whose JSON header becomes a Reply and whose
 * bytes are attached to it. HTTP error statuses become an ApiException built from the error body,
 * and network failures become one with status 0 or -1. Certificates are checked against a SHA-256
 * pin when one is set, or by normal validation otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Connect.Updates;
using EllaRel.Transport;

namespace EllaRel.Windows
{
    /// <summary>
    /// Shape of remote-session answers; rawFrame and rawVideoPacket have internal setters and are
    /// filled only by Remote from binary responses, never from JSON.
    /// </summary>
    public class Reply
    {
        public string sessionId { get; set; }
        public string[] capabilities { get; set; }
        public string state { get; set; }
        public string reason { get; set; }
        public long sequence { get; set; }
        public int display { get; set; }
        public DisplayInfo[] displays { get; set; }
        public ChatMessage[] messages { get; set; }
        public string clipboard { get; set; }
        public string[] clipboardFiles { get; set; }
        public string frame { get; set; }
        public FileRequest file { get; set; }
        public byte[] rawFrame { get; internal set; }
        public byte[] rawVideoPacket { get; internal set; }
    }

    /// <summary>
    /// Status holds the HTTP status code, or 0 for a transient network failure and -1 for any other
    /// unreachable case; the remaining fields come from the server's error body.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int status, string message, Exception inner = null) : base(message, inner) { Status = status; }
        public int Status { get; private set; }
        public string Reason { get; set; }
        public string SessionId { get; set; }
        public string Email { get; set; }
        public string ComputerName { get; set; }
        public int Limit { get; set; }
    }

    public sealed class Client
    {
        private const string Unreachable = "Cannot reach the server. Check the address, network and certificate.";
        /// <summary>
        /// One container for every request from this client, so a cookie set by one call is sent on
        /// the later ones.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * FramePacket.MaxPacket };

        public Client(string address, string pin)
        {
            Address = (address ?? "").Trim().TrimEnd('/');
            Uri uri;
            // HTTPS is accepted for any host, but plain HTTP only when the host is a loopback name
            // or address.
            if (!Uri.TryCreate(Address, UriKind.Absolute, out uri) || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && new[] { "localhost", "127.0.0.1", "[::1]" }.Contains(uri.Host)))
                throw new ArgumentException("Enter an HTTPS server address, or HTTP for localhost only.");
            // Whitespace and colons are removed and letters upper-cased, so "ab:cd ..." becomes
            // "ABCD..."; an empty pin means ordinary certificate validation.
            Pin = Regex.Replace(pin ?? "", @"[\s:]", "").ToUpperInvariant();
            // 64 hex characters is the length of a SHA-256 digest written in hex.
            if (Pin.Length > 0 && !Regex.IsMatch(Pin, @"\A[0-9A-F]{64}\z"))
                throw new ArgumentException("The certificate fingerprint must contain 64 hexadecimal characters.");
        }

        public string Address { get; private set; }
        public string Pin { get; private set; }

        public Task<T> Send<T>(string path, object body = null)
        {
            // With a null body no method is set, so the request goes out as a GET.
            return Request(path, body, response => json.Deserialize<T>(Text(response)));
        }

        public Task<Reply> Remote(string action, string sessionId, Dictionary<string, object> data = null)
        {
            // The caller's dictionary is copied rather than changed, and sessionId overwrites any
            // key of that name in it.
            Dictionary<string, object> body = new Dictionary<string, object>(data ?? new Dictionary<string, object>());
            body["sessionId"] = sessionId;
            return Request("/api/remote/" + action, body, response =>
            {
                string type = response.ContentType ?? "";
                bool video = type.StartsWith(VideoPacket.Mime, StringComparison.OrdinalIgnoreCase);
                // A missing content type is treated as empty and takes the JSON path.
                if (!video && !type.StartsWith(FramePacket.Mime, StringComparison.OrdinalIgnoreCase))
                    return json.Deserialize<Reply>(Text(response));
                byte[] packet = FramePacket.Read(response.GetResponseStream());
                byte[] payload;
                // Decode returns the JSON header text and puts the trailing bytes in payload; for
                // video the whole packet is kept, for frames only a non-empty payload.
                Reply reply = json.Deserialize<Reply>(video ? VideoPacket.Decode(packet, out payload) : FramePacket.Decode(packet, out payload));
                if (video) reply.rawVideoPacket = packet;
                else reply.rawFrame = payload.Length > 0 ? payload : null;
                return reply;
            });
        }

        private async Task<T> Request<T>(string path, object body, Func<HttpWebResponse, T> read)
        {
            // The reply is read off the caller's thread, so a large frame does not hold up the window.
            HttpWebRequest request = WindowsUpdates.CreateRequest(Address + path);
            request.CookieContainer = cookies;
            // Raises the per-host connection cap so parallel calls do not queue behind each other.
            request.ServicePoint.ConnectionLimit = 32;
            // POST bodies are sent at once instead of waiting for a 100-Continue round trip.
            request.ServicePoint.Expect100Continue = false;
            // Set per request, so the pin check applies only to this client's calls.
            request.ServerCertificateValidationCallback = Trusted;
            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    using (Stream output = await request.GetRequestStreamAsync().ConfigureAwait(false)) await output.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
                // The response is disposed as soon as read returns, so read must consume
                // everything it needs from the stream before returning.
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) return read(response);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse failed)
            {
                // Responses with an error status still carry a body, which Failure parses before
                // the response is disposed.
                using (failed) throw Failure(failed);
            }
            catch (WebException ex)
            {
                // No HTTP response at all means the server could not be reached;
                // ConnectionRecovery.TransientNetwork picks 0 or -1.
                throw new ApiException(ConnectionRecovery.TransientNetwork(ex) ? 0 : -1, Unreachable, ex);
            }
        }

        private static string Text(WebResponse response)
        {
            // Disposing the reader closes the response stream, so each response can be read this
            // way only once.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        private ApiException Failure(HttpWebResponse response)
        {
            Dictionary<string, object> error = null;
            // A body that is not JSON, or not a JSON object, leaves error empty, and the message
            // falls back to the status description.
            try { error = json.DeserializeObject(Text(response)) as Dictionary<string, object>; }
            catch (Exception) { }
            error = error ?? new Dictionary<string, object>();
            Func<string, string> field = key => error.ContainsKey(key) && error[key] != null ? Convert.ToString(error[key]) : null;
            int limit;
            // A missing or non-numeric limit leaves Limit at 0.
            int.TryParse(field("limit"), out limit);
            return new ApiException((int)response.StatusCode, field("error") ?? response.StatusDescription)
            {
                Reason = field("reason"),
                SessionId = field("sessionId"),
                Email = field("email"),
                ComputerName = field("computerName"),
                Limit = limit
            };
        }

        private bool Trusted(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // With no pin, any chain or name error rejects the certificate.
            if (Pin.Length == 0) return errors == SslPolicyErrors.None;
            if (certificate == null) return false;
            // The hex digest of the raw certificate, upper-case without dashes, must equal the
            // normalized Pin exactly.
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(certificate.GetRawCertData())).Replace("-", "") == Pin;
        }
    }
}
