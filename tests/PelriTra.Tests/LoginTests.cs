/*
 * Drives the login request end to end against a local TestServer: the path and body it sends, how
 * a success and an error body parse, and the null request when nothing listens, plus AuthService's
 * failure result when the server cannot be reached.
 */
using System;
using System.Net;
using Xunit;

namespace LorneTia.Tests
{
    public class LoginTests
    {
        // As DoLogin calls it: EC sends, Cj reads, Hr parses.
        private static LauncherResp Login(Uri apiBase)
        {
            // The base ends with a slash, so the relative path is appended to /api/launcher/
            // rather than replacing its last segment.
            HttpWebRequest req = LauncherForm.SendRequest(apiBase, "auth/login.php", "POST", "{\"username\":\"neo\",\"password\":\"secret\"}", new CookieContainer());
            Assert.NotNull(req);
            return LauncherForm.ParseResponse(LauncherForm.ReadResponse(req));
        }

        [Fact]
        public void GoodLoginGivesTokenUidAndUserNickname()
        {
            int port = TestServer.FreePort();
            using (TestServer server = new TestServer("http://127.0.0.1:" + port + "/", 200,
                "{\"ok\":true,\"token\":\"tok\",\"guardToken\":\"guard\",\"uid\":42,\"role\":\"admin\",\"user\":{\"nickname\":\"Neo\"}}"))
            {
                LauncherResp resp = Login(new Uri("http://127.0.0.1:" + port + "/api/launcher/"));

                Assert.Equal("/api/launcher/auth/login.php", server.LastPath);
                Assert.Equal("{\"username\":\"neo\",\"password\":\"secret\"}", server.LastBody);
                Assert.True(resp.ok);
                Assert.Equal("tok", resp.token);
                Assert.Equal("guard", resp.guardToken);
                Assert.Equal(42, resp.uid);
                Assert.Equal("admin", resp.role);
                // The JSON has no top-level nickname, so that field stays null and the name comes
                // only through user.
                Assert.Null(resp.nickname);
                Assert.Equal("Neo", resp.user.nickname);
            }
        }

        [Fact]
        public void ErrorStatusBodyIsReadAsNotOk()
        {
            int port = TestServer.FreePort();
            // ReadResponse reads the 401's error body instead of returning null, so the parse
            // still yields ok false.
            using (new TestServer("http://127.0.0.1:" + port + "/", 401, "{\"ok\":false,\"error\":\"bad\"}"))
            {
                LauncherResp resp = Login(new Uri("http://127.0.0.1:" + port + "/api/launcher/"));
                Assert.NotNull(resp);
                Assert.False(resp.ok);
            }
        }

        [Fact]
        public void NothingListeningGivesNullRequest()
        {
            Uri apiBase = new Uri("http://127.0.0.1:" + TestServer.FreePort() + "/api/launcher/");
            // Nothing listens on the free port, so the connect fails inside SendRequest and the
            // WebException becomes null.
            Assert.Null(LauncherForm.SendRequest(apiBase, "auth/login.php", "POST", "{}", new CookieContainer()));
        }

        [Fact]
        public void AuthServiceReportsUnreachableServer()
        {
            AuthResponse resp = AuthService.Login("neo", "secret");
            Assert.False(resp.Success);
            Assert.Equal("Не удалось подключиться к серверу авторизации.", resp.Error);
        }
    }
}
