using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Connect.StandIn;
using EllaRel.Windows;
using Xunit;

namespace Connect.Tests
{
    public class ClientTests
    {
        private const string Email = "owner@example.test", Password = "correct horse";

        private static int FreePort()
        {
            // Binding loopback port 0 makes the OS assign a port. The number is read and the
            // listener stopped, so a Server can take the port or a Client can find nothing
            // listening on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Starts a stand-in server and signs a Client in to it, as the sign-in window does.
        private static async Task<(Server, Client)> SignedIn()
        {
            int port = FreePort();
            // The last argument gives each server its own temporary directory named after its
            // port.
            Server server = new Server(port, Email, Password, Path.Combine(Path.GetTempPath(), "connect-agent-" + port));
            server.Start();
            // Surrounding spaces and a trailing slash are allowed here; the address test shows
            // that Client trims both.
            Client client = new Client(" http://localhost:" + port + "/ ", "");
            // Signing in on this Client authorizes its later calls; LogoutEndsTheSignIn shows them
            // failing with 401 once the sign-in ends.
            await client.Send<Reply>("/api/login", new { email = Email, password = Password });
            return (server, client);
        }

        /// <summary>
        /// Asks the server to open a remote session on deviceId. The optional keys are added only
        /// when a value is supplied, so a missing device password or replacement id is left out of
        /// the request rather than sent as null.
        /// </summary>
        private static Task<Reply> Start(Client client, string deviceId, string devicePassword = null, string replaceSessionId = null)
        {
            Dictionary<string, object> request = new Dictionary<string, object> { { "deviceId", deviceId }, { "clientCursor", true }, { "videoCodec", null } };
            if (devicePassword != null) request["devicePassword"] = devicePassword;
            if (replaceSessionId != null) request["replaceSessionId"] = replaceSessionId;
            return client.Send<Reply>("/api/remote/start", request);
        }

        /// <summary>
        /// Request body shared by the view and view-binary polls; sequence is boxed as a long.
        /// </summary>
        private static Dictionary<string, object> Poll() => new Dictionary<string, object> { { "sequence", 0L }, { "waitForFrame", true } };

        [Fact]
        public void AddressMustBeHttpsOrLocalHttpAndPinSixtyFourHexDigits()
        {
            // An HTTPS address may name any host. Whitespace and the trailing slash are removed,
            // and a null pin is accepted.
            Assert.Equal("https://connect.example.test", new Client(" https://connect.example.test/ ", null).Address);
            // Plain HTTP passes only for a local host, here the IPv6 loopback with a port.
            Assert.Equal("http://[::1]:8080", new Client("http://[::1]:8080", "").Address);
            // HTTP to a remote host, another scheme, a missing scheme and empty input are all
            // refused with the same message.
            foreach (string address in new[] { "http://connect.example.test", "ftp://localhost", "connect.example.test", "" })
                Assert.Equal("Enter an HTTPS server address, or HTTP for localhost only.", Assert.Throws<ArgumentException>(() => new Client(address, "")).Message);
            // Thirty-two colon-separated "ab" pairs make 64 hex digits. Client drops the colons
            // and the trailing space, then upper-cases the result.
            string pin = string.Join(":", Enumerable.Repeat("ab", 32));
            Assert.Equal(string.Concat(Enumerable.Repeat("AB", 32)), new Client("https://connect.example.test", pin + " ").Pin);
            // A pin that is too short, one of 64 non-hex characters, and one of 65 characters are
            // each refused.
            foreach (string bad in new[] { "AB", new string('G', 64), new string('a', 65) })
                Assert.Equal("The certificate fingerprint must contain 64 hexadecimal characters.", Assert.Throws<ArgumentException>(() => new Client("https://connect.example.test", bad)).Message);
        }

        [Fact]
        public async Task UnreachableServerIsATransientFailure()
        {
            ApiException error = await Assert.ThrowsAsync<ApiException>(() => new Client("http://localhost:" + FreePort(), "").Send<Reply>("/api/dashboard"));
            // Status 0 marks a failure with no HTTP response, which
            // ConnectionRecovery.TransientStatus counts as retryable.
            Assert.Equal(0, error.Status);
            Assert.Equal("Cannot reach the server. Check the address, network and certificate.", error.Message);
        }

        [Fact]
        public async Task SignInListsTheAccountsComputers()
        {
            (Server server, Client client) = await SignedIn();
            Dashboard dashboard = await client.Send<Dashboard>("/api/dashboard");
            Assert.Equal(Email, dashboard.user.email);
            Assert.Equal(5, dashboard.devices.Length);
            Assert.Equal(4, dashboard.devices.Count(d => d.Online));
            Assert.Contains(dashboard.devices, d => d.Group == "BrasaLor Support / Office");
            // Details are read into a plain dictionary, so nested JSON objects such as metadata
            // come back as dictionaries too.
            Dictionary<string, object> details = await client.Send<Dictionary<string, object>>("/api/device-details", new { id = dashboard.devices[0].id });
            Assert.Equal("Windows 11 Pro 23H2", ((Dictionary<string, object>)details["metadata"])["osVersion"]);
            server.Stop();
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            (Server server, Client client) = await SignedIn();
            // A login with a wrong password is refused with 401 even on a client that is already
            // signed in.
            ApiException error = await Assert.ThrowsAsync<ApiException>(() => client.Send<Reply>("/api/login", new { email = Email, password = "wrong" }));
            Assert.Equal(401, error.Status);
            Assert.Equal("Incorrect email or password.", error.Message);
            server.Stop();
        }

        [Fact]
        public async Task LogoutEndsTheSignIn()
        {
            (Server server, Client client) = await SignedIn();
            await client.Send<Reply>("/api/logout", new { });
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => client.Send<Dashboard>("/api/dashboard"))).Status);
            server.Stop();
        }

        [Fact]
        public async Task RemoteSessionGivesFramesTakesInputAndStops()
        {
            (Server server, Client client) = await SignedIn();
            Reply started = await Start(client, "dev_server");
            Assert.Contains("binary-frames-v1", started.capabilities);
            // Binary polling puts the JPEG bytes in rawFrame, starting with the FF D8 start
            // marker, and leaves the base64 frame field null.
            Reply view = await client.Remote("view-binary", started.sessionId, Poll());
            Assert.Equal("active", view.state);
            Assert.True(view.sequence > 0);
            Assert.Equal(2, view.displays.Length);
            Assert.Equal(new byte[] { 255, 216 }, view.rawFrame.Take(2));
            Assert.Null(view.frame);
            // A pointer move normalized against a 100 by 100 area, then a switch to display 1; the
            // later JSON view confirms the switch.
            object[] events = { InputGeometry.Pointer("move", 30, 40, 100, 100), new Dictionary<string, object> { { "type", "display" }, { "id", 1 } } };
            Assert.Equal("active", (await client.Remote("input", started.sessionId, new Dictionary<string, object> { { "events", events } })).state);
            // The JSON endpoint carries the same image as base64 in frame instead of rawFrame.
            Reply json = await client.Remote("view", started.sessionId, Poll());
            Assert.Equal(1, json.display);
            Assert.Null(json.rawFrame);
            Assert.Equal(255, Convert.FromBase64String(json.frame)[0]);
            Assert.Equal("closed", (await client.Remote("stop", started.sessionId)).state);
            // Polling a stopped session returns the closed state rather than an error.
            Assert.Equal("closed", (await client.Remote("view-binary", started.sessionId, Poll())).state);
            server.Stop();
        }

        [Fact]
        public async Task ComputerWithAnAccessPasswordChallengesTheController()
        {
            (Server server, Client client) = await SignedIn();
            // dev_accounts is protected: no password gives 403 with reason
            // device_password_required, and a wrong one gives device_password_invalid.
            ApiException required = await Assert.ThrowsAsync<ApiException>(() => Start(client, "dev_accounts"));
            Assert.Equal(403, required.Status);
            Assert.Equal("device_password_required", required.Reason);
            ApiException invalid = await Assert.ThrowsAsync<ApiException>(() => Start(client, "dev_accounts", "guess"));
            Assert.Equal("device_password_invalid", invalid.Reason);
            Assert.NotNull((await Start(client, "dev_accounts", Server.AccessPassword)).sessionId);
            server.Stop();
        }

        [Fact]
        public async Task ConcurrentLimitNamesTheOldestSessionWhichCanBeReplaced()
        {
            (Server server, Client client) = await SignedIn();
            Reply oldest = await Start(client, "dev_reception");
            await Start(client, "dev_server");
            // With two sessions open, the third start is refused with 409. The error names the
            // oldest session, its owner and its computer.
            ApiException limit = await Assert.ThrowsAsync<ApiException>(() => Start(client, "dev_frontdesk"));
            Assert.Equal(409, limit.Status);
            Assert.Equal("concurrent_limit", limit.Reason);
            Assert.Equal(oldest.sessionId, limit.SessionId);
            Assert.Equal(Email, limit.Email);
            Assert.Equal("Reception PC", limit.ComputerName);
            Assert.Equal(Server.ConcurrentLimit, limit.Limit);
            // Passing the refused session's id as replaceSessionId closes that session and starts
            // the new one; the next line sees it closed.
            Assert.NotNull((await Start(client, "dev_frontdesk", null, limit.SessionId)).sessionId);
            Assert.Equal("closed", (await client.Remote("view", oldest.sessionId, Poll())).state);
            server.Stop();
        }
    }

    public class PreferencesTests
    {
        public PreferencesTests()
        {
            // xUnit creates a new instance for each test, so each test gets its own unique
            // directory and starts with no saved file.
            Preferences.Location = Path.Combine(Path.GetTempPath(), "connect-" + Guid.NewGuid().ToString("N"), "preferences.json");
        }

        [Fact]
        public void RememberedPasswordIsProtectedAndBoundToAddressEmailAndPin()
        {
            Preferences preferences = Preferences.Load();
            // With no saved file, Load falls back to the build's default server origin.
            Assert.Equal(BuildInfo.ServerOrigin, preferences.Address);
            preferences.StoreLogin("http://localhost:8080", "owner@example.test", "", "secret password", true);
            // The password must not appear as plain text in the saved file.
            Assert.DoesNotContain("secret password", File.ReadAllText(Preferences.Location));
            Preferences loaded = Preferences.Load();
            Assert.True(loaded.RememberLogin);
            Assert.True(loaded.TryGetPassword(loaded.Address, loaded.Email, loaded.Pin, out string password));
            Assert.Equal("secret password", password);
            // The remembered password is returned only for the same address, email and pin;
            // changing any one of them gives false.
            Assert.False(loaded.TryGetPassword("http://localhost:8081", "owner@example.test", "", out _));
            Assert.False(loaded.TryGetPassword("http://localhost:8080", "other@example.test", "", out _));
            Assert.False(loaded.TryGetPassword("http://localhost:8080", "owner@example.test", new string('A', 64), out _));
            loaded.ClearLogin();
            // A fresh Load no longer finds the password, which shows that ClearLogin reaches the
            // disk.
            Assert.False(Preferences.Load().TryGetPassword("http://localhost:8080", "owner@example.test", "", out _));
            loaded.StoreLogin("http://localhost:8080", "owner@example.test", "", "secret password", true);
            // Storing again with remember turned off discards the password remembered just before.
            loaded.StoreLogin("http://localhost:8080", "owner@example.test", "", "secret password", false);
            Assert.False(Preferences.Load().TryGetPassword("http://localhost:8080", "owner@example.test", "", out _));
        }

        [Fact]
        public void FavoritesAreKeptAcrossStarts()
        {
            Preferences preferences = Preferences.Load();
            // A favorite is keyed by address, user id and device id joined with pipes.
            preferences.Favorites.Add("https://connect.example.test|usr_1|dev_server");
            preferences.Save();
            Assert.Contains("https://connect.example.test|usr_1|dev_server", Preferences.Load().Favorites);
        }
    }
}
