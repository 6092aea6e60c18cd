/*
 * Exercises the HttpHelper and FtpWebHelp statics against live local servers: a TestServer for
 * HTTP and a pyftpdlib process for FTP. The regex helpers are checked on an inline string.
 * GetResponse is checked on posting a form, on sending back a cookie on a later call and on the
 * status for an unreachable URL. Download is checked on bytes written and on a failing login.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace UpdateApp.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetRegexStringsTakeGroupOneOfTheFirstAndOfEveryMatch()
        {
            // For id=1 id=22 the single form returns group 1 of the first match, 1, and the plural
            // form returns group 1 of each match, 1 and 22.
            Assert.Equal("1", HttpHelper.GetRegexString(@"id=(\d+)", "id=1 id=22"));
            Assert.Equal(new[] { "1", "22" }, HttpHelper.GetRegexStrings(@"id=(\d+)", "id=1 id=22"));
        }

        [Fact]
        public void GetResponsePostsTheFormAndKeepsTheServersCookie()
        {
            using (TestServer vServer = new TestServer())
            {
                vServer.Files["login"] = Encoding.UTF8.GetBytes("welcome");
                string vText = "";
                // The body arrives through the ref parameter while the return value carries the
                // status.
                Assert.Equal(HttpStatusCode.OK, HttpHelper.GetResponse(ref vText, vServer.Url + "login", "post", "user=a&pwd=b", vServer.Url));
                Assert.Equal("welcome", vText);
                Assert.Equal("user=a&pwd=b", vServer.Body);
                Assert.Equal("application/x-www-form-urlencoded", vServer.ContentType);
                HttpHelper.GetResponse(ref vText, vServer.Url + "login", "GET", null, vServer.Url);
                // The second request sends no body, so finding SessionCookie in its Cookie header
                // shows the cookie set by the first response was sent back.
                Assert.Contains(vServer.SessionCookie, vServer.Cookie);
            }
        }

        [Fact]
        public void GetResponseFromAnUnreachableUrlIsExpectationFailed()
        {
            string vText = "";
            // FreePort hands back a port that was just released, so no server is expected to
            // answer there.
            string vUrl = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            Assert.Equal(HttpStatusCode.ExpectationFailed, HttpHelper.GetResponse(ref vText, vUrl, "GET", null, vUrl));
        }

        [Fact]
        public void FtpDownloadWritesTheFileAndAWrongPasswordThrowsAndKeepsIt()
        {
            string vRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string vOut = Path.Combine(vRoot, "out");
            Directory.CreateDirectory(vOut);
            // Bytes 0, 255 and CR LF show whether the transfer keeps binary content unchanged.
            byte[] vBytes = { 0, 1, 2, 255, 13, 10 };
            File.WriteAllBytes(Path.Combine(vRoot, "data.bin"), vBytes);
            int vPort = TestServer.FreePort();
            // Needs python3 with pyftpdlib on the host. The server shares vRoot with the login
            // user/pass.
            Process vFtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + vPort + " -d " + vRoot + " -u user -P pass") { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 100 && !Accepts(vPort); i++)
                    System.Threading.Thread.Sleep(100);
                string vFtpPath = "ftp://127.0.0.1:" + vPort + "/";
                FtpWebHelp.Download("user", "pass", vFtpPath, "data.bin", vOut);
                Assert.Equal(vBytes, File.ReadAllBytes(Path.Combine(vOut, "data.bin")));
                Assert.Throws<WebException>(() => FtpWebHelp.Download("user", "wrong", vFtpPath, "data.bin", vOut));
                // The failed login must leave the earlier download untouched.
                Assert.Equal(vBytes, File.ReadAllBytes(Path.Combine(vOut, "data.bin")));
            }
            finally
            {
                // Kill and delete run even when an assertion fails, so neither the FTP process nor
                // the temp folder outlives the test.
                vFtp.Kill();
                Directory.Delete(vRoot, true);
            }
        }

        /// <summary>
        /// A connect succeeds once the server listens. A refused connection throws SocketException
        /// and counts as not ready.
        /// </summary>
        private static bool Accepts(int pPort)
        {
            try
            {
                using (TcpClient vClient = new TcpClient("127.0.0.1", pPort)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
