/*
 * Drives the update form end to end against a local HTTP server. Each test writes a small shell
 * script as the app file into a fresh temp folder and has a TestServer serve an update list and
 * files. It then builds the form with one pipe-joined argument and shows it. The assertions read
 * the form's Version2 and DownFileList, reach the private Btn_Update through reflection, and check
 * files on disk and whether Show or a click left the form disposed. The constructor and Dispose
 * bracket every test, so each temp tree and server lives for one test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UpdateApp.Tests
{
    /// <summary>The form as Program starts it, against an update server of the test's own.</summary>
    public class FrmAutoUpdateTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path keeps repeated or parallel runs apart, and
        /// Dispose deletes the whole tree.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string appDir;
        private readonly string appFile;
        private readonly TestServer server = new TestServer();

        public FrmAutoUpdateTests()
        {
            appDir = Path.Combine(root, "app");
            appFile = Path.Combine(appDir, "updtest_app.sh");
            Directory.CreateDirectory(appDir);
            // The script writes a file named started beside itself, so a test can tell from disk
            // that the form launched it.
            File.WriteAllText(appFile, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started\"\n");
            // Waiting for chmod makes sure the script is executable before any test starts it;
            // running chmod needs a Unix-like host.
            Process.Start("chmod", "+x " + appFile).WaitForExit();
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(root, true);
        }

        private void ServeList(string pVersion, string pFiles)
        {
            // The TestApp element name matches the second field Open passes, and pFiles is spliced
            // in as raw XML.
            server.Files["TestAppUpdateList.xml"] = Encoding.UTF8.GetBytes(
                "<AutoUpdater><TestApp Version=\"" + pVersion + "\"><UpdateFileList>" + pFiles + "</UpdateFileList></TestApp></AutoUpdater>");
        }

        private FrmAutoUpdate Open(string pVersion = "1.0.0.0")
        {
            FrmAutoUpdate vForm = new FrmAutoUpdate(new[] { appFile + "|TestApp|" + pVersion + "|" + server.Url });
            vForm.Show();
            return vForm;
        }

        private static Button UpdateButton(FrmAutoUpdate pForm)
        {
            // Btn_Update is private and read by reflection, so renaming it breaks these tests at
            // run time, not at compile time.
            return (Button)typeof(FrmAutoUpdate).GetField("Btn_Update", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pForm);
        }

        [Fact]
        public void StartWithoutArgumentClosesTheForm()
        {
            FrmAutoUpdate vForm = new FrmAutoUpdate(new string[0]);
            vForm.Show();
            Assert.True(vForm.IsDisposed);
        }

        [Fact]
        public void UpdateCheckShowsNewerVersionAndTheFilesToDownload()
        {
            File.WriteAllText(Path.Combine(appDir, "updtest_keep.txt"), "mine");
            ServeList("1.0.10.0", "<File FileName=\"updtest_a.txt\" Replace=\"true\"/><File FileName=\"updtest_keep.txt\" Replace=\"false\"/>");
            FrmAutoUpdate vForm = Open("1.0.9.0");
            Assert.Equal("1.0.10.0", vForm.Version2);
            Assert.Equal(new[] { "updtest_a.txt" }, vForm.DownFileList);
            Assert.True(UpdateButton(vForm).Enabled);
            vForm.Close();
        }

        [Theory]
        [InlineData("1.0.0.0")]
        [InlineData(null)]
        public void UpdateCheckClosesWhenTheListHasTheSameVersionOrIsNotServed(string pServedVersion)
        {
            // With null no list is served, so the request for it gets a 404.
            if (pServedVersion != null)
                ServeList(pServedVersion, "<File FileName=\"updtest_a.txt\" Replace=\"true\"/>");
            Assert.True(Open().IsDisposed);
        }

        [Fact]
        public void UpgradeDownloadsTheFilesStartsAppFileAndCloses()
        {
            server.Files["updtest_a.txt"] = Encoding.UTF8.GetBytes("new a");
            server.Files["sub/updtest_b.txt"] = Encoding.UTF8.GetBytes("new b");
            ServeList("1.0.1.0", "<File FileName=\"updtest_a.txt\" Replace=\"true\"/><File FileName=\"sub/updtest_b.txt\" Replace=\"true\"/>");
            FrmAutoUpdate vForm = Open();
            // PerformClick runs the click handler on this thread, so the downloads are on disk
            // when it returns.
            UpdateButton(vForm).PerformClick();
            Assert.Equal("new a", File.ReadAllText(Path.Combine(appDir, "updtest_a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(appDir, "sub", "updtest_b.txt")));
            // The script runs as its own process, so the test polls for up to 100 × 100 ms, about
            // ten seconds.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(appDir, "started")); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(appDir, "started")));
            Assert.True(vForm.IsDisposed);
        }

        [Fact]
        public void UpgradeThatFailsNamesTheFilesAndWritesNothingOutsideTheAppFolder()
        {
            // One file is not served at all, and the other name starts with ..\\ while content is
            // served under updtest_out.txt.
            ServeList("1.0.1.0", "<File FileName=\"updtest_missing.txt\" Replace=\"true\"/><File FileName=\"..\\updtest_out.txt\" Replace=\"true\"/>");
            server.Files["updtest_out.txt"] = Encoding.UTF8.GetBytes("outside");
            FrmAutoUpdate vForm = Open();
            // closes the MessageBox that reports the failure
            System.Windows.Forms.Timer vTimer = new System.Windows.Forms.Timer { Interval = 200 };
            // The timer ticks on the UI thread inside the message box's loop and closes every open
            // form except vForm, which lets PerformClick return.
            vTimer.Tick += (s, e) => { foreach (Form vOther in Application.OpenForms.Cast<Form>().Where(f => f != vForm).ToArray()) vOther.Close(); };
            vTimer.Start();
            UpdateButton(vForm).PerformClick();
            vTimer.Dispose();
            // After the failure, DownFileList still names both files, the button is enabled again
            // and the script has not run.
            Assert.Equal(new[] { "updtest_missing.txt", "..\\updtest_out.txt" }, vForm.DownFileList);
            Assert.False(File.Exists(Path.Combine(root, "updtest_out.txt")));
            Assert.True(UpdateButton(vForm).Enabled);
            Assert.False(File.Exists(Path.Combine(appDir, "started")));
            vForm.Close();
        }
    }
}
