/*
 * Each test gets its own temporary folder and saves the text of the reporter's config file, which
 * Dispose writes back after killing the stub processes and restoring the default web proxy. Stubs
 * are Python scripts started in the test binary folder; StartStub waits for the first line each
 * prints and takes its port from it. The tracker stub keeps each case as a numbered folder of one
 * file per field, which Tracker and Field read back for the assertions. Attended tests answer
 * dialogs with WhenShown, registered before Report so its timer fires inside the dialog's modal
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BugReporter.Tests
{
    /// <summary>
    /// Each test hands a report to Reporter as a host does, against the stand-ins in stubs/: the
    /// tracker is reached as the HTTP proxy, the mail server as mail.example:25 (setup.sh points
    /// that name at this machine). Tests share the proxy and BugReporter.dll.config, so none run
    /// in parallel.
    /// </summary>
    public class ReporterTests : IDisposable
    {
        /// <summary>
        /// Passed to the tracker with --account; the logon test leaves it out so the tracker
        /// refuses the logon.
        /// </summary>
        private const string Account = "<USERNAME>:<PASSWORD>";
        private static readonly string NL = Environment.NewLine;
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "BugReporterTests", Guid.NewGuid().ToString());
        /// <summary>
        /// The config file beside the assembly, the one OpenExeConfiguration edits; its text is
        /// kept so Dispose can undo SetSetting changes.
        /// </summary>
        private readonly string m_configPath = typeof(Reporter).Assembly.Location + ".config";
        private readonly string m_configText;
        /// <summary>
        /// Captured before any test replaces it, so Dispose can restore it.
        /// </summary>
        private readonly IWebProxy m_proxy = WebRequest.DefaultWebProxy;
        private readonly List<Process> m_stubs = new List<Process>();

        public ReporterTests()
        {
            Directory.CreateDirectory(m_dir);
            m_configText = File.ReadAllText(m_configPath);
        }

        public void Dispose()
        {
            foreach (Process stub in m_stubs)
            {
                stub.Kill();
                stub.WaitForExit();
            }
            WebRequest.DefaultWebProxy = m_proxy;
            File.WriteAllText(m_configPath, m_configText);
        }

        #region Helpers

        private int StartStub(string script, params string[] args)
        {
            // Every argument is wrapped in double quotes, so a path with spaces stays one
            // argument, e.g. tracker.py "--port" "0".
            ProcessStartInfo info = new ProcessStartInfo("python3", script + " \"" + string.Join("\" \"", args) + "\"");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process stub = Process.Start(info);
            m_stubs.Add(stub);
            // Blocks until the stub writes its first line, so no request is sent before it
            // listens; the second space-separated word is the port, e.g. "serving 50123" gives
            // 50123.
            return int.Parse(stub.StandardOutput.ReadLine().Split(' ')[1]);
        }

        private void StartTracker(params string[] args)
        {
            // Port 0 lets the stub take any free port and report it; cases are stored under the
            // test folder.
            int port = StartStub("tracker.py", new[] { "--port", "0", "--store", Tracker() }.Concat(args).ToArray());
            // Requests go through the default proxy, so the stub receives them whatever host the
            // reporter addresses.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        private string Tracker(params string[] path)
        {
            // Tracker("1", "sTitle") gives <test folder>/tracker/1/sTitle; with no arguments it is
            // the store root.
            return Path.Combine(new[] { m_dir, "tracker" }.Concat(path).ToArray());
        }

        private string Field(string bug, string name)
        {
            return File.ReadAllText(Tracker(bug, name));
        }

        private void SetSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(Reporter).Assembly.Location);
            // Removing first leaves the key with exactly the new value when it is already present.
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save();
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port; the listener is stopped at once,
            // so nothing answers there until something else binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static IReporter NewReporter(bool unattended)
        {
            IReporter reporter = new Reporter();
            reporter.Init(unattended);
            return reporter;
        }

        private static string Md5(string text)
        {
            // Gives dash-separated uppercase hex pairs, the format BitConverter.ToString uses,
            // compared with the stored description hash.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)));
        }

        /// <summary>
        /// Acts on the dialog with this caption once it is open, from inside its modal loop.
        /// </summary>
        private static void WhenShown(string caption, Action<Form> act)
        {
            // A Windows Forms timer ticks on the message loop of the creating thread, so it fires
            // while Report's modal dialog pumps messages on the test thread; it polls every 100
            // ms.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // Copied to a list because the action may close forms, changing OpenForms during
                // the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.Text == caption)
                    {
                        // Stopped before acting so a nested modal loop inside the action cannot
                        // run it a second time.
                        timer.Stop();
                        act(form);
                    }
                }
            };
            timer.Start();
        }

        private static void Click(Form form, string button)
        {
            // Strips access-key markers so "&Retry" matches "Retry"; Single throws if no button or
            // more than one matches.
            form.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        #endregion

        #region Unattended

        [Fact]
        public void UnattendedReportWithoutTrackerFails()
        {
            // A proxy port where nothing listens, so every request from Reporter fails to connect.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FreePort());

            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");

            Assert.Equal("Submit failed.", reporter.Report());
        }

        [Fact]
        public void UnattendedReportFilesOneCase()
        {
            StartTracker("--account", Account, "--project", "146");
            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash in Render");
            reporter.AddVersion("2.1.0");
            reporter.AddMachine("BOX7");
            reporter.AddMessage("AB_Fast: True");
            reporter.AddMessage("AB_Slow: True, AB_Off: False");
            reporter.AddCallstack("at Render()");

            string reported = reporter.Report();

            // The store holds exactly one case folder; its name is the bug number shown in the
            // returned link.
            string bug = Path.GetFileName(Directory.GetDirectories(Tracker()).Single());
            Assert.Equal("Bug posted - <a href=\"http://bugtracker.example/fogbugz/default.asp?pgx=EV&ixBug=" + bug + "\">bug number " + bug + "</a>", reported);
            // Title and callstack are joined without a separator, as sTitle shows, after a version
            // line; the hash and the event text are both built from this.
            string description = "Version:2.1.0" + NL + "Crash in Renderat Render()";
            Assert.Equal("Crash in Renderat Render()", Field(bug, "sTitle"));
            // Only names whose value is True become tags: AB_Off is False and is left out.
            Assert.Equal("AB_Fast AB_Slow", Field(bug, "sTags"));
            Assert.Equal("BOX7", Field(bug, "sComputer"));
            Assert.Equal("2.1.0", Field(bug, "sVersion"));
            Assert.Equal(Md5(description), Field(bug, "sScoutDescription"));
            Assert.Equal("AB_Fast: True" + NL + "AB_Slow: True, AB_Off: False" + NL + NL + "[SCOUT DESCRIPTION]" + NL + description, Field(bug, "sEvent"));
        }

        [Fact]
        public void ErrorStandsInForMissingTitleAndCallstack()
        {
            StartTracker("--account", Account, "--project", "146");
            IReporter reporter = NewReporter(true);
            reporter.AddVersion("3");
            // No title or callstack is given, so the error supplies the title and the description:
            // "Version:3" + newline + "Disk full".
            reporter.AddError("Disk full");
            reporter.AddMessage("line");
            reporter.Report();

            // An error that starts with the general protection text gives no description hash.
            reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddError("General protection fault! at 0x0");
            reporter.AddMessage("line");
            reporter.Report();

            Assert.Equal("Disk full", Field("1", "sTitle"));
            Assert.Equal(Md5("Version:3" + NL + "Disk full"), Field("1", "sScoutDescription"));
            // The second report becomes case 2; it has no hash file, and its event notes the
            // missing callstack.
            Assert.False(File.Exists(Tracker("2", "sScoutDescription")));
            Assert.Contains("Callstack not present and error message invalid", Field("2", "sEvent"));
        }

        [Fact]
        public void AttachmentsAreStoredAndScreenShotUploaded()
        {
            StartTracker("--account", Account, "--project", "146");
            string store = Path.Combine(m_dir, "store") + Path.DirectorySeparatorChar;
            SetSetting("DefaultStoreUrl", store);
            string first = Path.Combine(m_dir, "first.txt");
            string second = Path.Combine(m_dir, "second.log");
            string missing = Path.Combine(m_dir, "missing.txt");
            string shot = Path.Combine(m_dir, "shot.png");
            File.WriteAllText(first, "first file");
            File.WriteAllText(second, "second file");
            // 5000 bytes of n*7 cut to a byte, so any changed or dropped byte fails the byte-wise
            // comparison.
            byte[] shotBytes = Enumerable.Range(0, 5000).Select(n => (byte)(n * 7)).ToArray();
            File.WriteAllBytes(shot, shotBytes);

            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");
            reporter.AddFile(first);
            reporter.AddFile(second);
            reporter.AddFile(missing);
            reporter.AddScreenShot(shot);
            reporter.Report();

            // All files are copied into one new subfolder of the store; the event lists each as
            // folder/name, and the missing file is only noted without stopping the report.
            string folder = Directory.GetDirectories(store).Single();
            Assert.Equal("first file", File.ReadAllText(Path.Combine(folder, "first.txt")));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(folder, "second.log")));
            string evt = Field("1", "sEvent");
            Assert.Contains(Path.GetFileName(folder) + "/first.txt" + NL, evt);
            Assert.Contains(Path.GetFileName(folder) + "/second.log" + NL, evt);
            Assert.Contains("File copy failed (" + missing + ")", evt);
            // The screenshot goes to the tracker with the case, not into the store.
            Assert.Equal(shotBytes, File.ReadAllBytes(Directory.GetFiles(Tracker("1", "files")).Single()));

            // Unattended, a screenshot that cannot be opened is left out without a dialog.
            bool asked = false;
            // Registered before the second Report, so asked would become true if the failure
            // dialog appeared.
            WhenShown("File open failed", delegate (Form form) { asked = true; Click(form, "OK"); });
            reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");
            reporter.AddScreenShot(missing);
            reporter.Report();

            Assert.False(asked);
            Assert.Empty(Directory.GetFiles(Tracker("2", "files")));
        }

        [Fact]
        public void LocationStoreUrlOverridesDefault()
        {
            StartTracker("--account", Account, "--project", "146");
            string name = Environment.MachineName;
            // The first three letters of the machine name, fewer if it is shorter, upper-cased:
            // "box7-pc" gives the key "BOXStoreUrl".
            string location = name.Substring(0, Math.Min(3, name.Length)).ToUpper();
            SetSetting("DefaultStoreUrl", Path.Combine(m_dir, "default") + Path.DirectorySeparatorChar);
            SetSetting(location + "StoreUrl", Path.Combine(m_dir, "local") + Path.DirectorySeparatorChar);
            string file = Path.Combine(m_dir, "log.txt");
            File.WriteAllText(file, "log");

            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");
            reporter.AddFile(file);
            reporter.Report();

            Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(Path.Combine(m_dir, "local")).Single(), "log.txt")));
            // The default store is never created when the location key exists.
            Assert.False(Directory.Exists(Path.Combine(m_dir, "default")));
        }

        [Fact]
        public void TrackerErrorIsReported()
        {
            // The tracker is given project 1 and answers with an error naming 146; Report still
            // starts with "Bug posted" and no case folder is made.
            StartTracker("--account", Account, "--project", "1");
            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");

            Assert.Equal("Bug posted - but there may have been a problem with submission - (Error: Error submitting to FogBugz: Project 146 not found)", reporter.Report());
            Assert.False(Directory.Exists(Tracker()));
        }

        [Fact]
        public async Task RefusedLogonMailsTheCrashDesk()
        {
            // Without --account the logon is refused, so the report is mailed through the mail
            // stub, whose folder then holds one message.
            StartTracker("--project", "146");
            string mail = Path.Combine(m_dir, "mail");
            StartStub("mail.py", "--store", mail);
            IReporter reporter = NewReporter(true);
            reporter.AddTitle("Crash");
            reporter.AddMachine("BOX7");
            reporter.AddMessage("line one");
            reporter.AddCallstack("at Render()");

            Assert.Equal("Submit failed.", reporter.Report());
            string sent = File.ReadAllText(Directory.GetFiles(mail).Single());
            Assert.Contains("Subject: [Unreported Crash] from BOX7: Logon failed: code(1)", sent);
            Assert.Contains("line one", sent);
            // Mail lines end in CRLF whatever Environment.NewLine is, hence the literal "\r\n".
            Assert.Contains("[CALLSTACK]\r\nat Render()", sent);

            // A logon reply that is neither a token nor an error ends the logon without a token.
            int port = FreePort();
            using (HttpListener odd = new HttpListener())
            {
                odd.Prefixes.Add("http://*:" + port + "/");
                odd.Start();
                // Answers every request with a response that has neither token nor error; the loop
                // ends when GetContext throws after the listener is disposed.
                _ = Task.Run(delegate
                {
                    while (true)
                    {
                        HttpListenerContext context = odd.GetContext();
                        byte[] reply = Encoding.UTF8.GetBytes("<response><people/></response>");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                });
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
                reporter = NewReporter(true);
                reporter.AddTitle("Crash");
                reporter.AddMessage("line");
                // Run on the thread pool so the wait can be bounded: the test fails if Report
                // takes more than 20 seconds.
                Task<string> report = Task.Run(() => reporter.Report());

                Assert.Same(report, await Task.WhenAny(report, Task.Delay(TimeSpan.FromSeconds(20))));
                Assert.Equal("Submit failed.", await report);
            }
        }

        #endregion

        #region Attended

        [Fact]
        public void AttendedReportShowsBugFiledDialog()
        {
            StartTracker("--account", Account, "--project", "146");
            string link = null;
            WhenShown("Bug filed", delegate (Form form)
            {
                // The dialog's only LinkLabel holds the case address; OK is clicked so Report can
                // return.
                link = form.Controls.OfType<LinkLabel>().Single().Text;
                Click(form, "OK");
            });
            IReporter reporter = NewReporter(false);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");

            string reported = reporter.Report();

            string url = "http://bugtracker.example/fogbugz/default.asp?pgx=EV&ixBug=1";
            Assert.True(Directory.Exists(Tracker("1")));
            Assert.Equal(url, link);
            // Attended, the returned text differs from the unattended "Bug posted" form.
            Assert.Equal("Bug 1 successfully added.  You may view this bug at: <a href=\"" + url + "\">" + url + "</a>", reported);
        }

        [Fact]
        public void AttendedRetrySendsCaseWithoutAttachments()
        {
            // The request limit is below the size of the 5000-byte screenshot, so the first
            // submission fails and the error dialog appears.
            StartTracker("--account", Account, "--project", "146", "--max-request", "4000");
            string shot = Path.Combine(m_dir, "shot.png");
            File.WriteAllBytes(shot, new byte[5000]);
            // Both watchers are set before Report; each stops its own timer, and the second fires
            // only once the retry has filed the case.
            WhenShown("Error running command 'new'", delegate (Form form) { Click(form, "Retry"); });
            WhenShown("Bug filed", delegate (Form form) { Click(form, "OK"); });
            IReporter reporter = NewReporter(false);
            reporter.AddTitle("Crash");
            reporter.AddMessage("line");
            reporter.AddScreenShot(shot);

            Assert.StartsWith("Bug 1 successfully added.", reporter.Report());
            // The retried case arrives with no attachment stored.
            Assert.Empty(Directory.GetFiles(Tracker("1", "files")));
        }

        #endregion
    }
}
