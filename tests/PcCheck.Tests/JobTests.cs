/*
 * Each test runs one job end to end against the machine description that the constructor selects,
 * then checks the JSON that the job saves. The benchmark, inventory and baseline tests call the
 * job classes directly. The burn-in, window and unattended-start tests go through RunWindow, which
 * queues a MainForm onto one shared STA thread and polls a callback until the form should close.
 * Private MainForm state is read through reflection in Field and Collect. Registry keys,
 * environment variables and baseline files that a test changes are restored in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PcCheck.Tests
{
    // One test per job, through the classes as MainForm joins them.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the laptop
        /// description and English, even after the window test has switched to Lithuanian.
        /// </summary>
        public JobTests()
        {
            Machine.Use(Machine.Laptop);
            Strings.Language = "en";
        }

        private static double Num(object value)
        {
            return Convert.ToDouble(value);
        }

        [Fact]
        public void BenchmarkMeasuresScoresAndSavesTheMachine()
        {
            // A one-second limit and 16 MB buffers keep the run short.
            BenchmarkOptions options = new BenchmarkOptions { MaxSeconds = 1, MemoryBufferMB = 16, DiskFileMB = 16 };
            List<string> steps = new List<string>();
            // steps.Add is the step callback; it records each reported key so the sequence can be
            // compared with StepKeys.
            JsonObject result = new BenchmarkRunner(null, steps.Add).Run(options);
            string path = BenchmarkRunner.Save(result, Machine.TempFolder());

            JsonObject saved = (JsonObject)JsonReader.Parse(File.ReadAllText(path));
            Assert.Equal(BenchmarkRunner.StepKeys, steps);
            Assert.Equal("AMD Ryzen 5 5500U with Radeon Graphics", saved.Get("CpuModel"));
            Assert.Equal(16.0, saved.Get("RamGB"));
            Assert.Equal("3200", saved.Get("RamSpeedMHz"));
            Assert.Equal("SSD", saved.Get("DiskType"));
            Assert.Equal("Samsung SSD 860 EVO 500GB", saved.Get("DiskModel"));
            Assert.Equal(68.0, saved.Get("CpuTemperaturePeakC"));
            Assert.Equal("Core (Tctl/Tdie)", saved.Get("CpuTemperatureSensor"));

            JsonObject metrics = (JsonObject)saved.Get("Metrics");
            double[] measured =
            {
                Num(((JsonObject)metrics.Get("Cpu")).Get("SingleCoreHashMBps")),
                Num(((JsonObject)metrics.Get("Cpu")).Get("MultiCoreHashMBps")),
                Num(((JsonObject)metrics.Get("Memory")).Get("CopyMBps")),
                Num(((JsonObject)metrics.Get("Disk")).Get("MixedMBps"))
            };
            // Each sub-score is 1000 × measured / reference, so a single-core hash rate of 1000
            // MBps gives 2000.
            double[] reference = { 500, 3000, 12000, 700 };
            string[] names = { "SingleCore", "MultiCore", "Memory", "Disk" };
            JsonObject subScores = (JsonObject)((JsonObject)saved.Get("ScoreDetails")).Get("SubScores");
            for (int i = 0; i < names.Length; i++)
            {
                Assert.True(measured[i] > 0, names[i]);
                // One point is allowed on either side of the recomputed value.
                Assert.InRange(Num(subScores.Get(names[i])), Math.Round(1000 * measured[i] / reference[i]) - 1, Math.Round(1000 * measured[i] / reference[i]) + 1);
            }
            // The weights add up to 1.0: sub-scores of 2000, 1000, 500 and 800 give 800 + 250 +
            // 100 + 120 = 1270.
            double overall = Num(subScores.Get("SingleCore")) * 0.40 + Num(subScores.Get("MultiCore")) * 0.25 + Num(subScores.Get("Memory")) * 0.20 + Num(subScores.Get("Disk")) * 0.15;
            Assert.Equal(Math.Round(overall), Num(saved.Get("BenchmarkScore")));
        }

        [Fact]
        public void InventoryCollectsHardwareAndSoftware()
        {
            // Entries under HKCU carry a test-only prefix so that cleanup removes exactly these
            // keys.
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            // Names out of order, a duplicate name and version, and one entry marked
            // SystemComponent check sorting, de-duplication and hiding.
            string[][] entries =
            {
                new[] { "PcCheckTest-b", "Zeta Viewer", "1.0" },
                new[] { "PcCheckTest-a", "Alpha Tools", "2.1" },
                new[] { "PcCheckTest-c", "Alpha Tools", "2.1" },
                new[] { "PcCheckTest-d", "Hidden Runtime", "9" }
            };
            foreach (string[] entry in entries)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + entry[0]))
                {
                    key.SetValue("DisplayName", entry[1]);
                    key.SetValue("DisplayVersion", entry[2]);
                    if (entry[1] == "Hidden Runtime") key.SetValue("SystemComponent", 1);
                }
            }
            try
            {
                JsonObject result = new InventoryCollector(null, null).Run();
                string path = InventoryCollector.Save(result, Machine.TempFolder());
                JsonObject saved = (JsonObject)JsonReader.Parse(File.ReadAllText(path));

                Assert.Equal(2020.0, saved.Get("CpuReleaseYear"));
                JsonObject battery = (JsonObject)((List<object>)saved.Get("Batteries")).Single();
                Assert.Equal(76.0, battery.Get("HealthPercent"));
                Assert.Equal(540.0, battery.Get("CycleCount"));
                List<JsonObject> disks = ((List<object>)saved.Get("Disks")).Cast<JsonObject>().ToList();
                Assert.Equal(new object[] { "HDD", "SSD" }, disks.Select(d => d.Get("Type")));
                Assert.Equal(new object[] { false, true }, disks.Select(d => d.Get("IsSystem")));
                Assert.Equal(new object[] { "Generic PnP Monitor", "HP E24 G4" }, ((List<object>)saved.Get("Monitors")).Cast<JsonObject>().Select(m => m.Get("Model")));
                Assert.Equal(true, ((JsonObject)((List<object>)saved.Get("Printers")).Single()).Get("Default"));
                List<object> software = ((List<object>)saved.Get("InstalledSoftware")).Cast<JsonObject>().Select(s => s.Get("Name")).ToList();
                // Only this test's names are compared, because software that is really installed
                // also appears in the list.
                Assert.Equal(new object[] { "Alpha Tools", "Zeta Viewer" }, software.Where(n => n.Equals("Alpha Tools") || n.Equals("Zeta Viewer") || n.Equals("Hidden Runtime")));
            }
            finally
            {
                // With false, a key that is already gone is not an error.
                foreach (string[] entry in entries) Registry.CurrentUser.DeleteSubKeyTree(uninstall + entry[0], false);
            }
        }

        [Fact]
        public void BurnInSamplesAndSavesTheRun()
        {
            string screen = null;
            string path = null;
            RunWindow(new[] { "burnin" }, false, delegate(MainForm form, double seconds)
            {
                // Waiting five seconds gives the run time to record samples.
                if (seconds < 5) return false;
                // A sample still in flight defers the stop until it has arrived.
                if (Field(form, "_screen").ToString() == "BurnIn") typeof(MainForm).GetMethod("StopBurnIn", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
                screen = Field(form, "_screen").ToString();
                path = (string)Field(form, "_lastPath");
                // Returning false keeps the poll running every 200 ms until the screen leaves
                // BurnIn.
                return screen != "BurnIn";
            });

            Assert.Equal("BurnInResult", screen);
            JsonObject saved = (JsonObject)JsonReader.Parse(File.ReadAllText(path));
            Assert.True(((List<object>)saved.Get("Samples")).Count >= 2);
            Assert.True(Num(saved.Get("AverageHashMBps")) > 0);
            // Peak temperature and maximum clock come from the machine description.
            Assert.Equal(68.0, ((JsonObject)saved.Get("Temperature")).Get("PeakC"));
            Assert.Equal(2520.0, ((JsonObject)saved.Get("Clock")).Get("MaxMHz"));
        }

        [Fact]
        public void ComparisonDataUpdatesFromTheServer()
        {
            int port;
            // Port 0 lets the OS choose a free port. The probe is stopped so that HttpListener can
            // bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string body = "{\"schema\":1,\"generated_at\":\"2099-01-01T00:00:00Z\",\"runs\":7,\"min_samples\":1,\"score\":{\"percentiles\":{\"p50\":1000}},"
                + "\"cpus\":[{\"model\":\"Test CPU\",\"key\":\"test\",\"samples\":7,\"score\":{\"avg\":1000,\"min\":900,\"max\":1100}}]}";
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            new Thread(delegate()
            {
                try
                {
                    // Each request gets the current value of body. GetContext throws once the
                    // listener is stopped or closed, which ends the thread through the empty
                    // catch.
                    while (server.IsListening)
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            // Points the update download at the local server.
            Environment.SetEnvironmentVariable("PCCHECK_UPDATE_URL", "http://127.0.0.1:" + port + "/pc-check/baselines.json");
            // The first candidate path is where a download is written. The second is checked in
            // the finally block.
            string written = Baselines.CandidateFilePaths()[0];
            try
            {
                Baselines.Reload();
                Assert.Equal("embedded", Baselines.Current.Source);

                Assert.Equal("2099-01-01T00:00:00Z", Baselines.DownloadUpdate().GeneratedAt);
                Assert.True(File.Exists(written));
                Assert.Equal("file", Baselines.Current.Source);
                Assert.Equal(7, Baselines.Current.Runs);
                // Downloading again with the same generated_at returns null.
                Assert.Null(Baselines.DownloadUpdate());

                // A folder beside the program that takes no write: the next update goes to the
                // local application data folder and is the one used after the reload.
                Directory.CreateDirectory(written + ".tmp");
                // body is captured by the server thread's delegate, so changing it here changes
                // the next response.
                body = body.Replace("2099-01-01", "2099-02-01").Replace("\"runs\":7", "\"runs\":8");
                Assert.Equal(8, Baselines.DownloadUpdate().Runs);
                Assert.Equal(8, Baselines.Current.Runs);

                // A payload carrying computer_name has to be rejected with FormatException.
                body = body.Replace("\"runs\"", "\"computer_name\":\"PC-1\",\"runs\"");
                Assert.Throws<FormatException>(() => Baselines.DownloadUpdate());
                server.Stop();
                // With the server stopped, the request fails, and any exception is accepted.
                Assert.ThrowsAny<Exception>(() => Baselines.DownloadUpdate());
            }
            finally
            {
                server.Close();
                Environment.SetEnvironmentVariable("PCCHECK_UPDATE_URL", null);
                File.Delete(written);
                if (Directory.Exists(written + ".tmp")) Directory.Delete(written + ".tmp");
                if (File.Exists(Baselines.CandidateFilePaths()[1])) File.Delete(Baselines.CandidateFilePaths()[1]);
                // Reloading after the files are removed restores the baselines for later tests.
                Baselines.Reload();
            }
        }

        [Fact]
        public void WindowRunsInventoryToItsResultScreenInBothLanguages()
        {
            foreach (string language in new[] { "en", "lt" })
            {
                Strings.Language = language;
                List<string> texts = new List<string>();
                RunWindow(new[] { "inventory" }, false, delegate(MainForm form, double seconds)
                {
                    string screen = Field(form, "_screen").ToString();
                    // After 60 seconds the screen is collected anyway, so the assertion reports
                    // the wrong screen instead of a timeout.
                    if (screen != "InventoryResult" && seconds < 60) return false;
                    texts.Add(screen);
                    Collect(form, texts);
                    return true;
                });
                Assert.Equal("InventoryResult", texts[0]);
                Assert.Contains(Strings.T("inv.eyebrow"), texts);
                Assert.Contains(Strings.T("inv.battery").ToUpperInvariant(), texts);
                Assert.Contains("76 %", texts);
                // Fails if a raw key such as "inv.battery" appears on screen, meaning a key prefix
                // then a dot and a letter, at the start or after a non-word character.
                Assert.DoesNotContain(texts, t => Regex.IsMatch(t, @"(^|\W)(app|header|footer|home|cmp|run|log|step|bench|inv|burn)\.[a-zA-Z]"));
            }
        }

        // Every text on screen: control texts and the strings that painted controls keep.
        private static void Collect(Control control, List<string> texts)
        {
            texts.Add(control.Text);
            // DeclaredOnly limits the scan to fields of the control's own class and skips
            // inherited WinForms fields.
            foreach (FieldInfo field in control.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                object value = field.GetValue(control);
                if (value is string) texts.Add((string)value);
                if (value is string[][]) texts.AddRange(((string[][])value).SelectMany(row => row));
            }
            foreach (Control child in control.Controls) Collect(child, texts);
            texts.RemoveAll(t => t == null);
        }

        [Fact]
        public void UnattendedStartRunsTheKnownTasksAndCloses()
        {
            bool quiet;
            // "/Inventory" maps to inventory and the misspelled "benchmrk" is dropped.
            string[] tasks = Program.ReadArguments(new[] { "/Inventory", "benchmrk", "--QUIET" }, out quiet);
            Assert.Equal(new[] { "inventory" }, tasks);
            string note;
            string folder = ResultStore.ResolveOutputDirectory(out note);
            // Files that already exist are recorded first, so only the new file is counted.
            string[] before = Directory.GetFiles(folder, "*-inventory-*.json");

            // The callback never answers true, so the window must close by itself after its tasks,
            // or the 90-second wait fails.
            RunWindow(tasks, quiet, delegate { return false; });
            Assert.Single(Directory.GetFiles(folder, "*-inventory-*.json").Except(before));
        }

        // Mono's WinForms posts every SynchronizationContext callback through one control made on the first
        // UI thread, so the windows run one after another on one STA thread, as the program's one window does.
        private static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();
        /// <summary>
        /// Static initializers run in textual order, so Windows exists before StartUiThread reads
        /// it.
        /// </summary>
        private static readonly Thread UiThread = StartUiThread();

        private static Thread StartUiThread()
        {
            Thread ui = new Thread(delegate()
            {
                // The loop blocks until a window is queued and runs each one to completion before
                // taking the next.
                foreach (Action run in Windows.GetConsumingEnumerable()) run();
            }) { IsBackground = true };
            // The apartment state has to be set before Start, and WinForms expects an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return ui;
        }

        // Runs a MainForm as Program.Main does. `done` is asked every 200 ms on the UI thread with the
        // seconds since the start; the window is closed when it answers true.
        private static void RunWindow(string[] tasks, bool quiet, Func<MainForm, double, bool> done)
        {
            // Exceptions on the UI thread would not reach xUnit, so they are kept here and
            // asserted on the test thread.
            Exception failure = null;
            ManualResetEvent closed = new ManualResetEvent(false);
            Windows.Add(delegate()
            {
                try
                {
                    MainForm form = new MainForm(tasks, quiet);
                    // A WinForms Timer ticks on the UI thread's message loop, so done reads the
                    // form without crossing threads.
                    System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 };
                    Stopwatch waited = Stopwatch.StartNew();
                    poll.Tick += delegate
                    {
                        if (done(form, waited.Elapsed.TotalSeconds))
                        {
                            poll.Stop();
                            form.Close();
                        }
                    };
                    poll.Start();
                    Application.Run(form);
                    poll.Stop();
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                // This is set outside the try, so the test thread wakes after a failure as well.
                closed.Set();
            });
            Assert.True(closed.WaitOne(90000), "the window did not close");
            Assert.Null(failure);
        }

        private static object Field(MainForm form, string name)
        {
            // GetField returns null for an unknown name, so a misspelled field throws
            // NullReferenceException here.
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
