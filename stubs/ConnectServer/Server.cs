// A plain stand-in for the Connect server and the Agents behind it, for running the program and its tests.
// It is not the real service: one account, a few computers, sessions and files kept in memory and in one folder,
// and frames drawn with System.Drawing instead of a remote screen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EllaRel.Transport;
using EllaRel.Windows;

namespace Connect.StandIn
{
    public sealed class Server
    {
        public const int ConcurrentLimit = 2;
        public const string AccessPassword = "open-sesame";
        private static readonly string[] Capabilities = { "binary-frames-v1", "display", "quality", "chat", "clipboard", "clipboard-sync-v1", "file-transfer-v1", "file-hash-v1", "secure-attention-v1", "annotation-pointer-v1" };
        private static readonly DisplayInfo[] Displays = { new DisplayInfo { id = 0, width = 1920, height = 1080 }, new DisplayInfo { id = 1, width = 1280, height = 1024 } };

        private sealed class Refusal : Exception
        {
            public Refusal(int status, string error, string reason = null) : base(error) { Status = status; Body = new Dictionary<string, object> { { "error", error }, { "reason", reason } }; }
            public int Status { get; private set; }
            public Dictionary<string, object> Body { get; private set; }
        }

        private sealed class Session
        {
            public string Id, State = "pending", Reason, Profile = "balanced", LastInput = "none", Clipboard;
            public Computer Computer;
            public DateTime Started = DateTime.UtcNow;
            public int Display;
            public long Frame;
            public double X = .5, Y = .5;
            public string[] ClipboardFiles;
            public readonly List<ChatMessage> Messages = new List<ChatMessage>();
        }

        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Random random = new Random();
        private readonly string folder;
        private readonly User user;
        private string password;
        private long messageId;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> notes = new Dictionary<string, string>();
        private readonly HashSet<string> unattended = new HashSet<string> { "dev_server" }, locked = new HashSet<string> { "dev_accounts" };
        private readonly Organization[] organizations =
        {
            new Organization { id = "org_support", name = "BrasaLor Support", status = "active", seat_limit = 10 },
            new Organization { id = "org_clinic", name = "Harbor Clinic", status = "active", seat_limit = 2 }
        };
        private readonly List<Computer> computers = new List<Computer>
        {
            new Computer { id = "dev_reception", name = "Reception PC", organization_id = "org_support", group_name = "General", status = "online" },
            new Computer { id = "dev_accounts", name = "Accounts Laptop", organization_id = "org_support", group_name = "Office", status = "online" },
            new Computer { id = "dev_server", name = "File Server", organization_id = "org_support", group_name = "Office", status = "online" },
            new Computer { id = "dev_archive", name = "Archive Desktop", organization_id = "org_clinic", group_name = "General", status = "offline", last_seen = "2026-01-05T09:30:00Z" },
            new Computer { id = "dev_frontdesk", name = "Front Desk", organization_id = "org_clinic", group_name = "Front desk", status = "online" }
        };

        public Server(int port, string email, string password, string folder)
        {
            this.password = password;
            this.folder = Directory.CreateDirectory(folder).FullName;
            user = new User { id = "usr_1", email = email, name = "Stand-in user", role = "owner" };
            foreach (Computer computer in computers)
            {
                computer.organization_name = organizations.First(o => o.id == computer.organization_id).name;
                computer.os = "Windows 11 Pro 23H2";
                computer.agent_version = "1.0.14";
            }
            SosCode = NewSosCode();
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public string SosCode { get; private set; }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Task _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        // Console lines play the remote user: chat TEXT, clipboard TEXT, files NAME...
        public string Command(string line)
        {
            string[] words = (line ?? "").Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            lock (gate)
            {
                Session[] open = sessions.Values.Where(s => s.State == "active").ToArray();
                if (words[0] == "chat" && rest.Length > 0) foreach (Session s in open) s.Messages.Add(new ChatMessage { id = ++messageId, text = rest, sender = "Remote user" });
                else if (words[0] == "clipboard") foreach (Session s in open) s.Clipboard = rest;
                else if (words[0] == "files")
                {
                    string[] paths = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(name => Path.Combine(folder, Path.GetFileName(name))).ToArray();
                    string missing = paths.FirstOrDefault(p => !File.Exists(p));
                    if (paths.Length == 0 || missing != null) return "No such file in " + folder + ": " + missing;
                    foreach (Session s in open) s.ClipboardFiles = paths;
                }
                else return "Commands: chat TEXT, clipboard TEXT, files NAME...";
                return "Sent to " + open.Length + " active session(s).";
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            int status = 200;
            byte[] output;
            string type = "application/json";
            try
            {
                Dictionary<string, object> body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                string path = context.Request.Url.AbsolutePath;
                Cookie cookie = context.Request.Cookies["connect"];
                bool signedIn;
                lock (gate) signedIn = cookie != null && tokens.Contains(cookie.Value);
                if (path != "/api/login" && !signedIn) throw new Refusal(401, "Sign in to continue.");
                object result = path == "/api/remote/view" || path == "/api/remote/view-binary" ? await View(body, path.EndsWith("binary")) : Route(path, body, context, cookie);
                if (result is byte[] packet) { output = packet; type = FramePacket.Mime; }
                else output = Encoding.UTF8.GetBytes(json.Serialize(result));
            }
            catch (Exception ex)
            {
                Refusal refusal = ex as Refusal ?? new Refusal(ex is IOException || ex is ArgumentException || ex is FormatException ? 400 : 500, ex.Message);
                status = refusal.Status;
                output = Encoding.UTF8.GetBytes(json.Serialize(refusal.Body));
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = output.Length;
                await context.Response.OutputStream.WriteAsync(output, 0, output.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
        }

        private object Route(string path, Dictionary<string, object> body, HttpListenerContext context, Cookie cookie)
        {
            lock (gate)
            {
                switch (path)
                {
                    case "/api/login":
                        if (!string.Equals(Text(body, "email"), user.email, StringComparison.OrdinalIgnoreCase) || Text(body, "password") != password) throw new Refusal(401, "Incorrect email or password.");
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        context.Response.AppendHeader("Set-Cookie", "connect=" + token + "; Path=/; HttpOnly");
                        return new { user };
                    case "/api/logout":
                        tokens.Remove(cookie.Value);
                        return new { };
                    case "/api/dashboard":
                        CountSeats();
                        foreach (Computer c in computers.Where(c => c.status == "online")) c.last_seen = DateTime.UtcNow.ToString("o");
                        return new { user, devices = computers, organizations };
                    case "/api/device-details":
                        Computer details = Find(Text(body, "id"));
                        string note;
                        notes.TryGetValue(details.id, out note);
                        return new
                        {
                            notes = note ?? "",
                            connectionMode = unattended.Contains(details.id) ? "unattended" : "attended",
                            metadata = new { deviceName = details.name.ToUpperInvariant().Replace(' ', '-'), osVersion = details.os, loggedInUser = "frontdesk", uptimeSeconds = 86400, unattendedEnabled = unattended.Contains(details.id) }
                        };
                    case "/api/device-update":
                        Computer updated = Find(Text(body, "id"));
                        if (string.IsNullOrWhiteSpace(Text(body, "name"))) throw new Refusal(400, "Enter a display name.");
                        updated.name = Text(body, "name").Trim();
                        updated.group_name = string.IsNullOrWhiteSpace(Text(body, "group")) ? "General" : Text(body, "group").Trim();
                        notes[updated.id] = Text(body, "notes") ?? "";
                        return new { updated.id };
                    case "/api/deployment-tokens":
                        Organization target = organizations.FirstOrDefault(o => o.id == Text(body, "organizationId")) ?? throw new Refusal(404, "Unknown organization.");
                        CountSeats();
                        if (!target.CanEnroll) throw new Refusal(409, "This organization has no available seat.");
                        string code = string.Join("-", Enumerable.Range(0, 3).Select(_ => random.Next(1000, 10000)));
                        return new { code, expiresAt = DateTime.UtcNow.AddHours(24).ToString("o"), group = Text(body, "group") ?? "General", connectionMode = Text(body, "connectionMode") == "unattended" ? "unattended" : "attended" };
                    case "/api/sos/claim":
                        if (Text(body, "code") != SosCode) throw new Refusal(404, "This SOS code is not valid or has expired.");
                        Organization support = organizations.FirstOrDefault(o => o.id == Text(body, "organizationId")) ?? throw new Refusal(404, "Unknown organization.");
                        Computer sos = new Computer { id = "sos_" + Guid.NewGuid().ToString("N").Substring(0, 12), name = "SOS " + SosCode, organization_id = support.id, organization_name = support.name, group_name = "SOS", status = "online", os = "Windows 11 Home", agent_version = "SOS" };
                        computers.Add(sos);
                        SosCode = NewSosCode();
                        Console.WriteLine("SOS code claimed by " + sos.name + "; the next SOS code is " + SosCode);
                        return new { deviceId = sos.id, sos.name };
                    case "/api/sos/release":
                        Computer released = Find(Text(body, "id"));
                        if (!released.id.StartsWith("sos_")) throw new Refusal(400, "Only SOS computers can be released.");
                        computers.Remove(released);
                        foreach (Session s in sessions.Values.Where(s => s.Computer == released)) Close(s, "The SOS session ended");
                        return new { };
                    case "/api/change-password":
                        if (Text(body, "currentPassword") != password) throw new Refusal(403, "The current password is incorrect.");
                        if ((Text(body, "newPassword") ?? "").Length < 10) throw new Refusal(400, "Enter a new password with at least 10 characters.");
                        password = Text(body, "newPassword");
                        tokens.RemoveWhere(t => t != cookie.Value);
                        foreach (Session s in sessions.Values) Close(s, "The account password changed");
                        return new { };
                    case "/api/remote/start":
                        return StartSession(body);
                    case "/api/remote/input":
                        return Active(body, out Session inputSession) ? Input(inputSession, body) : new { state = inputSession.State, reason = inputSession.Reason };
                    case "/api/remote/video-fallback":
                        Active(body, out Session fallback);
                        return new { state = fallback.State, reason = fallback.Reason };
                    case "/api/remote/stop":
                        Active(body, out Session stopped);
                        Close(stopped, "Disconnected by the controller");
                        return new { state = "closed" };
                    case "/api/remote/file":
                        if (!Active(body, out Session fileSession)) return new { state = fileSession.State, reason = fileSession.Reason };
                        return new { state = "active", file = FileOperation(fileSession, body.TryGetValue("request", out object request) ? request as Dictionary<string, object> : null) };
                    default:
                        throw new Refusal(404, "Not found.");
                }
            }
        }

        private void CountSeats()
        {
            foreach (Organization o in organizations) o.device_count = computers.Count(c => c.organization_id == o.id && !c.id.StartsWith("sos_"));
        }

        private string NewSosCode()
        {
            return random.Next(100000000, 1000000000).ToString();
        }

        private Computer Find(string id)
        {
            return computers.FirstOrDefault(c => c.id == id) ?? throw new Refusal(404, "Unknown computer.");
        }

        private void Close(Session session, string reason)
        {
            if (session.State == "closed") return;
            session.State = "closed";
            session.Reason = reason;
        }

        // Finds the body's session and brings it up to date; true when it is active.
        private bool Active(Dictionary<string, object> body, out Session session)
        {
            if (!sessions.TryGetValue(Text(body, "sessionId") ?? "", out session)) throw new Refusal(404, "Unknown remote session.");
            if (session.State == "pending" && (unattended.Contains(session.Computer.id) || DateTime.UtcNow - session.Started >= TimeSpan.FromSeconds(2))) session.State = "active";
            return session.State == "active";
        }

        private object StartSession(Dictionary<string, object> body)
        {
            Computer computer = Find(Text(body, "deviceId"));
            if (computer.status != "online") throw new Refusal(409, "The computer is offline.");
            if (locked.Contains(computer.id) && Text(body, "devicePassword") == null) throw new Refusal(403, "This computer requires its Connect access password.", "device_password_required");
            if (locked.Contains(computer.id) && Text(body, "devicePassword") != AccessPassword) throw new Refusal(403, "Incorrect access password.", "device_password_invalid");
            Session[] open = sessions.Values.Where(s => s.State != "closed").OrderBy(s => s.Started).ToArray();
            if (open.Length >= ConcurrentLimit)
            {
                Session replaced = open.FirstOrDefault(s => s.Id == Text(body, "replaceSessionId"));
                if (replaced == null)
                {
                    Refusal refusal = new Refusal(409, "All concurrent licenses are in use.", "concurrent_limit");
                    refusal.Body["sessionId"] = open[0].Id;
                    refusal.Body["email"] = user.email;
                    refusal.Body["computerName"] = open[0].Computer.name;
                    refusal.Body["limit"] = ConcurrentLimit;
                    throw refusal;
                }
                Close(replaced, "Disconnected: the license was taken by a connection to " + computer.name);
            }
            Session session = new Session { Id = "ses_" + Guid.NewGuid().ToString("N"), Computer = computer };
            sessions.Add(session.Id, session);
            Active(new Dictionary<string, object> { { "sessionId", session.Id } }, out session);
            return new { sessionId = session.Id, capabilities = Capabilities, state = session.State };
        }

        private async Task<object> View(Dictionary<string, object> body, bool binary)
        {
            Dictionary<string, object> reply;
            Session session;
            if (Equals(body.ContainsKey("waitForFrame") ? body["waitForFrame"] : null, true)) await Task.Delay(100);
            lock (gate) if (!Active(body, out session)) return new { state = session.State, reason = session.Reason };
            string text;
            int display;
            double x, y;
            string profile;
            lock (gate)
            {
                reply = new Dictionary<string, object> { { "state", session.State }, { "reason", session.Reason }, { "sequence", ++session.Frame }, { "display", session.Display }, { "displays", Displays } };
                if (session.State != "active") return reply;
                reply["messages"] = session.Messages.ToArray();
                session.Messages.Clear();
                if (session.Clipboard != null) reply["clipboard"] = session.Clipboard;
                if (session.ClipboardFiles != null) reply["clipboardFiles"] = session.ClipboardFiles;
                session.Clipboard = null;
                session.ClipboardFiles = null;
                text = session.Computer.name + "\nDisplay " + (session.Display + 1) + " · " + session.Profile + "\nFrame " + session.Frame + "\nLast input: " + session.LastInput;
                display = session.Display;
                profile = session.Profile;
                x = session.X;
                y = session.Y;
            }
            byte[] jpeg = Draw(text, Displays[display], profile, x, y);
            if (binary) return FramePacket.Encode(json.Serialize(reply), jpeg);
            reply["frame"] = Convert.ToBase64String(jpeg);
            return reply;
        }

        private static byte[] Draw(string text, DisplayInfo display, string profile, double x, double y)
        {
            double scale = profile == "fast" ? Math.Min(1, 960.0 / Math.Max(display.width, display.height)) : 1;
            int width = (int)(display.width * scale), height = (int)(display.height * scale);
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, height / 28f))
            using (MemoryStream output = new MemoryStream())
            using (EncoderParameters quality = new EncoderParameters(1))
            {
                graphics.Clear(display.id == 0 ? Color.FromArgb(24, 60, 96) : Color.FromArgb(36, 84, 60));
                graphics.DrawString(text, font, Brushes.White, width / 20f, height / 20f);
                float radius = Math.Max(6, height / 90f);
                graphics.FillEllipse(Brushes.Gold, (float)(x * width) - radius, (float)(y * height) - radius, 2 * radius, 2 * radius);
                quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, profile == "fast" ? 50L : profile == "sharp" ? 90L : 70L);
                bitmap.Save(output, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), quality);
                return output.ToArray();
            }
        }

        private object Input(Session session, Dictionary<string, object> body)
        {
            foreach (Dictionary<string, object> e in (body.TryGetValue("events", out object events) ? events as object[] : null) ?? new object[0])
            {
                string type = Text(e, "type");
                switch (type)
                {
                    case "move":
                        session.X = Convert.ToDouble(e["x"]);
                        session.Y = Convert.ToDouble(e["y"]);
                        break;
                    case "display":
                        int id = Convert.ToInt32(e["id"]);
                        if (id >= 0 && id < Displays.Length) session.Display = id;
                        break;
                    case "quality":
                        if (new[] { "fast", "balanced", "sharp" }.Contains(Text(e, "profile"))) session.Profile = Text(e, "profile");
                        break;
                    case "chat":
                        Console.WriteLine(session.Computer.name + " · chat from the controller: " + Text(e, "text"));
                        break;
                    case "clipboard-set":
                        Console.WriteLine(session.Computer.name + " · clipboard set by the controller: " + Text(e, "text"));
                        break;
                }
                session.LastInput = type + string.Concat(e.Where(p => p.Key != "type" && p.Key != "text").Select(p => " " + p.Key + "=" + Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)));
            }
            return new { state = session.State };
        }

        private Dictionary<string, object> FileOperation(Session session, Dictionary<string, object> request)
        {
            if (request == null) throw new Refusal(400, "Missing file request.");
            Dictionary<string, object> answer = new Dictionary<string, object> { { "requestId", Text(request, "requestId") } };
            switch (Text(request, "operation"))
            {
                case "upload":
                    string transfer = Text(request, "transferId") ?? "";
                    if (!Regex.IsMatch(transfer, @"\A[A-Za-z0-9_-]{1,64}\z")) throw new Refusal(400, "Invalid transfer.");
                    string part = Path.Combine(folder, "." + transfer + ".part");
                    long size = Convert.ToInt64(request["size"]), stored = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (Convert.ToInt64(request["offset"]) == stored)
                        using (FileStream output = new FileStream(part, FileMode.Append))
                        {
                            byte[] data = Convert.FromBase64String(Text(request, "data") ?? "");
                            output.Write(data, 0, data.Length);
                            stored = output.Length;
                        }
                    answer["transferId"] = transfer;
                    answer["offset"] = stored;
                    if (stored > size) { File.Delete(part); throw new Refusal(400, "The file is larger than announced."); }
                    if (stored < size) return answer;
                    string hash = Text(request, "sha256");
                    if (hash != null && hash != Hash(part)) { File.Delete(part); throw new Refusal(400, "The file's SHA-256 hash does not match."); }
                    string name = Path.GetFileName(Text(request, "name") ?? ""), target = Path.Combine(folder, name);
                    if (name.Length == 0) { File.Delete(part); throw new Refusal(400, "Invalid file name."); }
                    for (int copy = 2; File.Exists(target); copy++) target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + copy + ")" + Path.GetExtension(name));
                    File.Move(part, target);
                    answer["path"] = target;
                    Console.WriteLine(session.Computer.name + " · received " + target);
                    return answer;
                case "download":
                    string path = Path.GetFullPath(Text(request, "path") ?? "");
                    if (!path.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(path)) throw new Refusal(404, "No such file on the remote computer.");
                    using (FileStream input = File.OpenRead(path))
                    {
                        long offset = Convert.ToInt64(request["offset"]);
                        if (offset < 0 || offset > input.Length) throw new Refusal(400, "Invalid file offset.");
                        byte[] chunk = new byte[Math.Max(0, Math.Min(Math.Min(Convert.ToInt64(request["length"]), 1 << 20), input.Length - offset))];
                        input.Position = offset;
                        int read = input.Read(chunk, 0, chunk.Length);
                        answer["path"] = path;
                        answer["size"] = input.Length;
                        answer["offset"] = offset;
                        answer["data"] = Convert.ToBase64String(chunk, 0, read);
                        if (offset + read == input.Length) answer["sha256"] = Hash(path);
                    }
                    return answer;
                case "clipboard":
                    object[] paths = request.TryGetValue("paths", out object list) ? list as object[] : null;
                    Console.WriteLine(session.Computer.name + " · clipboard files set by the controller: " + string.Join(", ", paths ?? new object[0]));
                    return answer;
                default:
                    throw new Refusal(400, "Unknown file operation.");
            }
        }

        private static string Hash(string path)
        {
            using (FileStream file = File.OpenRead(path)) using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4) { Console.WriteLine("usage: ConnectServer PORT EMAIL PASSWORD AGENT_FILES_FOLDER"); Environment.Exit(2); }
            Server server = new Server(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Connect stand-in server on http://localhost:" + args[0] + "/");
            Console.WriteLine("Account: " + args[1] + " / " + args[2]);
            Console.WriteLine("SOS code: " + server.SosCode + " · access password of Accounts Laptop: " + AccessPassword + " · Agent files: " + server.folder);
            Console.WriteLine("Commands: chat TEXT, clipboard TEXT, files NAME...");
            string line;
            while ((line = Console.ReadLine()) != null) Console.WriteLine(server.Command(line));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
