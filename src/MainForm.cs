/*
 * Runs the app's single window, which moves between a home screen, a progress screen, benchmark,
 * inventory and burn-in result screens, and a live burn-in monitor. Every Render call rebuilds the
 * header, footer and content panels from scratch for the current Screen value. Benchmark and
 * inventory runs execute on a background task that reports back through BeginRun, StepStarted and
 * Log, while a 250 ms timer moves the estimated progress forward. Burn-in drives a BurnInWorker,
 * and a 2 s timer gathers samples off the UI thread and applies them on it; flags let a stop
 * arrive while a sample is still in flight. A shared _busy flag stops a burn-in and a task run
 * from overlapping, and results are saved under an output folder resolved once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcCheck
{
    /// <summary>
    /// Main window. All pixel measures pass through S, and every control below the header is
    /// rebuilt whenever the screen or language changes.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Layout constants are unscaled pixel values and are always passed through S before they
        /// size or place a control.
        /// </summary>
        private const int WindowWidth = 760;
        private const int WindowHeight = 600;
        private const int HeaderHeight = 56;
        private const int FooterHeight = 48;
        private const int ContentWidth = 696; // WindowWidth - 2 × SidePadding
        private const int SidePadding = 32;

        /// <summary>
        /// Chooses which content Render builds and which buttons RenderFooter shows. BurnIn and
        /// BurnInResult share RenderBurnIn and differ only in its final flag.
        /// </summary>
        private enum Screen
        {
            Home,
            Running,
            BenchmarkResult,
            InventoryResult,
            BurnIn,
            BurnInResult
        }

        /// <summary>
        /// Holds "single" or "all". The burn-in home card sets it, StartBurnIn reads it to pick the
        /// thread count, and the burn-in screens, the saved result and a later HomeCard call read
        /// it back. Any value other than "single" counts as all threads.
        /// </summary>
        public static string BurnInMode = "all";

        private readonly string[] _autoTasks;
        private readonly bool _quiet;
        private readonly string _outputDirectory;
        private readonly string _outputNote;
        private readonly Panel _header;
        private readonly Panel _content;
        private readonly Panel _footer;
        /// <summary>
        /// Read by Render and RenderFooter; it changes only just before a Render call.
        /// </summary>
        private Screen _screen = Screen.Home;
        /// <summary>
        /// Set while a task run or a burn-in is active. It blocks starting another run, blocks the
        /// comparison data update, and makes closing the window ask for confirmation.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// "benchmark" or "inventory". It picks the running-screen title and whether RunNoteText
        /// shows a countdown.
        /// </summary>
        private string _runKind;
        private FlatBar _progressBar;
        private Label _progressLabel;
        private Label _runNote;
        private TextBox _logBox;
        private JsonObject _benchmarkResult;
        private JsonObject _inventoryResult;
        private string _lastPath;
        private Label _dataStatus;
        /// <summary>
        /// Keeps the last download status so that a Render, which recreates _dataStatus, shows it
        /// again instead of the stored-data summary. Null means the summary from
        /// ComparisonStatusText is shown.
        /// </summary>
        private string _dataStatusOverride;
        /// <summary>
        /// True while a background comparison download is in progress. It stops a second download
        /// from starting.
        /// </summary>
        private bool _updating;

        // Hardware burn-in (extra task, not part of the scored benchmark)
        private BurnInWorker _burnIn;
        /// <summary>
        /// Both the warm-up in StartBurnIn and every sample read temperatures from this probe. A
        /// new probe is made for each burn-in.
        /// </summary>
        private TemperatureProbe _burnInProbe;
        /// <summary>
        /// Samples in arrival order. Touched only on the UI thread: ApplyBurnInSample and
        /// StopBurnIn append to it, and the cards, chart and result builder read it.
        /// </summary>
        private readonly List<BurnInSample> _burnInSamples = new List<BurnInSample>();
        private readonly System.Windows.Forms.Timer _burnInTimer = new System.Windows.Forms.Timer();
        private string _burnInStartedAt;
        private JsonObject _burnInResult;
        private LineChart _burnInChart;
        private InfoCard[] _burnInCards;
        /// <summary>
        /// Set when a stop arrives during the warm-up, before the worker has started, so the
        /// warm-up continuation does not start the load.
        /// </summary>
        private bool _burnInCancelled;
        /// <summary>
        /// True from the moment BurnInTick launches a background sample until ApplyBurnInSample
        /// receives it. This keeps at most one sample in flight.
        /// </summary>
        private bool _burnInSampling;
        /// <summary>
        /// Set when the user stops while a sample is in flight; ApplyBurnInSample then finishes the
        /// stop after storing that sample.
        /// </summary>
        private bool _burnInStopPending;
        /// <summary>
        /// CPU maximum clock in MHz, or 0 when unknown. A value of 0 turns off the nominal-clock
        /// hints and the low-clock colour.
        /// </summary>
        private double _burnInNominalMHz;

        /// <summary>
        /// Short helper that forwards to Theme.S, so that every pixel measure in this form is
        /// converted the same way.
        /// </summary>
        private static int S(int px) { return Theme.S(px); }
        /// <summary>
        /// Step keys and planned seconds for the current run, matched by index. RenderRunning reads
        /// _stepSeconds[i] for each key, so the seconds array must be at least as long as the keys
        /// array.
        /// </summary>
        private string[] _stepKeys = Array.Empty<string>();
        private int[] _stepSeconds = Array.Empty<int>();
        /// <summary>
        /// Index of the running step, or -1 before the first StepStarted. Rows before it show as
        /// done and rows after it as pending.
        /// </summary>
        private int _activeStep = -1;
        /// <summary>
        /// Restarted on each StepStarted call. It measures how far into the active step the run is,
        /// for the progress estimate.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _stepTimer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Every log line of the current run. RenderRunning refills the rebuilt log box from it, so
        /// the log survives a re-render such as a language switch.
        /// </summary>
        private readonly List<string> _logLines = new List<string>();
        private StepRow[] _stepRows = Array.Empty<StepRow>();
        /// <summary>
        /// Calls UpdateProgress four times a second while a run is active. BeginRun starts it, and
        /// the end-of-run callback in RunTasks stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        public MainForm(string[] autoTasks, bool quiet)
        {
            _autoTasks = autoTasks ?? Array.Empty<string>();
            _quiet = quiet;
            // The resolver returns the folder and may also set a note. A non-empty note switches
            // the home screen to its alternate ready message.
            _outputDirectory = ResultStore.ResolveOutputDirectory(out _outputNote);

            Text = Strings.T("app.title");
            Font = Theme.Body(9.75f);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(WindowWidth), S(WindowHeight));
            DoubleBuffered = true;
            // Extracting the icon can fail; the window then keeps the default icon, and the error
            // is ignored.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _header = new Panel { Dock = DockStyle.Top, Height = S(HeaderHeight), BackColor = Theme.Background };
            _footer = new Panel { Dock = DockStyle.Bottom, Height = S(FooterHeight), BackColor = Theme.Background };
            _content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                Padding = new Padding(S(SidePadding), S(24), S(SidePadding), S(16))
            };
            // WinForms docks controls in reverse order of addition. Adding the Fill panel first
            // lets the header and footer take their edges before the content fills what is left.
            Controls.Add(_content);
            Controls.Add(_header);
            Controls.Add(_footer);

            // The progress timer runs at 250 ms. The burn-in timer samples every 2 s, and each
            // tick starts at most one background sample.
            _timer.Interval = 250;
            _timer.Tick += delegate { UpdateProgress(); };
            _burnInTimer.Interval = 2000;
            _burnInTimer.Tick += delegate { BurnInTick(); };
            // Builds the home screen once before the window is first shown.
            Render();
        }

        /// <summary>
        /// Starts any tasks given at launch. They wait until the window is visible so that their
        /// dialogs and progress screens have a shown owner.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // "burnin" takes precedence: when it is present, the other launch tasks are not run.
            if (Array.IndexOf(_autoTasks, "burnin") >= 0)
            {
                StartBurnIn();
                return;
            }
            if (_autoTasks.Length > 0)
            {
                RunTasks(_autoTasks);
            }
        }

        /// <summary>
        /// Asks for confirmation only while busy. Answering no cancels the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_busy)
            {
                DialogResult answer = MessageBox.Show(this, Strings.T("closeConfirm"), Strings.T("app.title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                // Only the burn-in worker is stopped here. A benchmark or inventory task runs on
                // until the process ends with the window.
                if (_burnIn != null && _burnIn.IsRunning)
                {
                    _burnInTimer.Stop();
                    _burnIn.Stop();
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Rebuilds all three panels. Layout is suspended so the cleared and refilled controls lay
        /// out once at ResumeLayout rather than after each addition.
        /// </summary>
        private void Render()
        {
            SuspendLayout();
            // The title is reset on every render so that a language switch reaches the window
            // caption.
            Text = Strings.T("app.title");
            RenderHeader();
            RenderFooter();

            _content.Controls.Clear();
            switch (_screen)
            {
                case Screen.Home:
                    RenderHome();
                    break;
                case Screen.Running:
                    RenderRunning();
                    break;
                case Screen.BenchmarkResult:
                    RenderBenchmarkResult();
                    break;
                case Screen.InventoryResult:
                    RenderInventoryResult();
                    break;
                case Screen.BurnIn:
                    RenderBurnIn(false);
                    break;
                case Screen.BurnInResult:
                    RenderBurnIn(true);
                    break;
            }
            ResumeLayout(true);
        }

        /// <summary>
        /// Draws a one-pixel divider. Math.Max keeps it at least 1 px wide even if S(1) rounds to
        /// 0.
        /// </summary>
        private Panel VerticalLine(int x, int y, int height)
        {
            return new Panel { BackColor = Theme.Line, Location = new Point(x, y), Size = new Size(Math.Max(1, S(1)), S(height)) };
        }

        /// <summary>
        /// Horizontal counterpart of VerticalLine. The width is passed already converted by S.
        /// </summary>
        private Panel HorizontalLine(int y, int width)
        {
            return new Panel { BackColor = Theme.Line, Location = new Point(0, y), Size = new Size(width, Math.Max(1, S(1))) };
        }

        /// <summary>
        /// Lays the header out in two directions: the wordmark, divider and product label run left
        /// to right from x, then the language switches, divider and version run right to left from
        /// rightEdge, each placed after its width is known.
        /// </summary>
        private void RenderHeader()
        {
            _header.Controls.Clear();
            int x = S(24);
            Label brandAccent = new Label
            {
                Text = "NOVA",
                Font = Theme.Headline(12f),
                ForeColor = Theme.Accent,
                AutoSize = true,
                Location = new Point(x, S(16))
            };
            _header.Controls.Add(brandAccent);
            // Subtracting S(2) pulls the second half of the two-tone wordmark slightly closer, so
            // the two labels read as one word.
            x += brandAccent.PreferredWidth - S(2);
            Label brand = new Label
            {
                Text = "LAB",
                Font = Theme.Headline(12f),
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(x, S(16))
            };
            _header.Controls.Add(brand);
            x += brand.PreferredWidth + S(12);
            _header.Controls.Add(VerticalLine(x, S(20), 16));
            x += S(13);
            TrackedLabel product = Theme.Tracked(Strings.T("header.product"), 8f, Theme.Muted);
            product.Location = new Point(x, S(22));
            _header.Controls.Add(product);

            // rightEdge starts S(24) in from the window's right edge. Each item is placed by first
            // subtracting its own width, so EN ends up at the far right, followed by LT, the
            // divider and the version.
            int rightEdge = S(WindowWidth) - S(24);
            TrackedLabel en = Theme.Tracked("EN", 8f, Strings.Language == "en" ? Theme.Accent : Theme.Muted);
            en.Cursor = Cursors.Hand;
            en.Click += delegate { SwitchLanguage("en"); };
            rightEdge -= en.Width;
            en.Location = new Point(rightEdge, S(22));
            _header.Controls.Add(en);
            if (Strings.Language == "en")
            {
                // The active language gets an accent underline at S(38), two pixels shorter than
                // its label and at least 2 px tall.
                _header.Controls.Add(new Panel { BackColor = Theme.Accent, Location = new Point(rightEdge, S(38)), Size = new Size(en.Width - 2, Math.Max(2, S(2))) });
            }

            rightEdge -= S(14);
            TrackedLabel lt = Theme.Tracked("LT", 8f, Strings.Language == "lt" ? Theme.Accent : Theme.Muted);
            lt.Cursor = Cursors.Hand;
            lt.Click += delegate { SwitchLanguage("lt"); };
            rightEdge -= lt.Width;
            lt.Location = new Point(rightEdge, S(22));
            _header.Controls.Add(lt);
            if (Strings.Language == "lt")
            {
                _header.Controls.Add(new Panel { BackColor = Theme.Accent, Location = new Point(rightEdge, S(38)), Size = new Size(lt.Width - 2, Math.Max(2, S(2))) });
            }

            rightEdge -= S(20);
            _header.Controls.Add(VerticalLine(rightEdge, S(20), 16));

            rightEdge -= S(16);
            TrackedLabel version = Theme.Tracked("v" + SystemInfo.ToolVersion, 8f, Theme.Muted);
            version.Uppercase = false;
            rightEdge -= version.Width;
            version.Location = new Point(rightEdge, S(22));
            _header.Controls.Add(version);

            // The bottom border line sits at HeaderHeight minus one line width, inside the header
            // panel.
            _header.Controls.Add(HorizontalLine(S(HeaderHeight) - Math.Max(1, S(1)), S(WindowWidth)));
        }

        /// <summary>
        /// Result screens show "saved" with the last saved file path and a Back button. Running and
        /// burn-in screens show a Stop button. Every screen gets the open-folder button.
        /// </summary>
        private void RenderFooter()
        {
            _footer.Controls.Clear();
            _footer.Controls.Add(HorizontalLine(0, S(WindowWidth)));
            // Groups the three result screens, which share the saved-file label, the Back button
            // and the file-selecting behaviour of OpenResultsFolder.
            bool result = _screen == Screen.BenchmarkResult || _screen == Screen.InventoryResult || _screen == Screen.BurnInResult;

            TrackedLabel folderLabel = Theme.Tracked(Strings.T(result ? "footer.saved" : "footer.folder") + ":", 7.5f, Theme.Muted);
            folderLabel.Location = new Point(S(24), S(18));
            _footer.Controls.Add(folderLabel);

            // Buttons flow right to left, so the first one added (Back or Stop) ends up rightmost
            // and the open-folder button sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Theme.Background,
                Margin = new Padding(0)
            };

            if (result)
            {
                Button back = Theme.AccentButton(Strings.T("footer.back"));
                back.Padding = new Padding(S(12), S(5), S(12), S(5));
                back.Click += delegate
                {
                    _screen = Screen.Home;
                    Render();
                };
                buttons.Controls.Add(back);
            }
            else if (_screen == Screen.Running || _screen == Screen.BurnIn)
            {
                Button stop = Theme.SupportButton(Strings.T("footer.stop"));
                stop.Padding = new Padding(S(12), S(5), S(12), S(5));
                if (_screen == Screen.BurnIn)
                {
                    stop.Click += delegate { StopBurnIn(true); };
                }
                else
                {
                    stop.Click += delegate { StopRun(); };
                }
                buttons.Controls.Add(stop);
            }

            Button open = Theme.OutlineButton(Strings.T("footer.open"));
            open.Margin = new Padding(0, 0, S(8), 0);
            open.Click += delegate { OpenResultsFolder(); };
            buttons.Controls.Add(open);

            _footer.Controls.Add(buttons);
            // Forces the auto-sized flow panel to measure itself, so its Width and Height are real
            // before they are used to right-align and centre it.
            buttons.PerformLayout();
            buttons.Location = new Point(S(WindowWidth) - S(24) - buttons.Width, (S(FooterHeight) - buttons.Height) / 2 + 1);

            // Falls back to the output folder when no file has been saved yet, even on a result
            // screen.
            string path = result && !string.IsNullOrEmpty(_lastPath) ? _lastPath : _outputDirectory;
            int pathX = S(24) + folderLabel.Width + S(10);
            // The path label fills the gap from just after the caption to S(16) before the
            // buttons. Long paths are cut with an ellipsis instead of overlapping.
            Label pathLabel = new Label
            {
                Text = path,
                Font = Theme.Body(8.5f),
                ForeColor = Theme.Text,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(pathX, S(14)),
                Size = new Size(buttons.Location.X - S(16) - pathX, S(22))
            };
            _footer.Controls.Add(pathLabel);
        }

        /// <summary>
        /// Every screen builds into a new top-down, non-wrapping stack that fills the content
        /// panel. The caller must have cleared the panel first, as Render does.
        /// </summary>
        private FlowLayoutPanel NewStack()
        {
            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                Margin = new Padding(0)
            };
            _content.Controls.Add(stack);
            return stack;
        }

        /// <summary>
        /// Small coloured dot followed by an eyebrow caption. The top margin on the dot lines it up
        /// vertically with the text.
        /// </summary>
        private static Control EyebrowWithDot(string text, Color dotColor)
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, S(4)),
                BackColor = Theme.Background
            };
            Panel dot = Theme.Dot(dotColor, 8);
            dot.Margin = new Padding(0, S(5), S(10), 0);
            row.Controls.Add(dot);
            row.Controls.Add(Theme.Eyebrow(text));
            return row;
        }

        /// <summary>
        /// Auto-sized label with MaximumSize height 0, so the text wraps at the given width and
        /// grows downward as far as it needs.
        /// </summary>
        private static Label Paragraph(string text, float size, Color color, int width)
        {
            return new Label
            {
                Text = text,
                Font = Theme.Body(size),
                ForeColor = color,
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new Padding(0)
            };
        }

        // ---------------------------------------------------------------- Home

        private void RenderHome()
        {
            // Home screen: a title, three task cards in one row, a ready line and the comparison
            // data row with its update button.
            FlowLayoutPanel stack = NewStack();
            stack.Controls.Add(Theme.Eyebrow(Strings.T("home.eyebrow")));

            Label title = Theme.Title(Strings.T("home.title"), 21f);
            title.Margin = new Padding(0, 0, 0, S(22));
            stack.Controls.Add(title);

            int line = Math.Max(1, S(1));
            int cardHeight = S(262);
            // The cards share the width left after four one-line gaps, and the last card takes the
            // remainder of the integer division. For example, with S(ContentWidth) at 696 and line
            // at 1: cardWidth is (696 − 4) / 3 = 230 and lastWidth is 692 − 460 = 232.
            int cardWidth = (S(ContentWidth) - 4 * line) / 3;
            int lastWidth = S(ContentWidth) - 4 * line - 2 * cardWidth;

            // The tile panel is painted in the line colour and its cards are inset by one line
            // width, so the gaps between cards show as grid lines.
            Panel tiles = new Panel
            {
                BackColor = Theme.Line,
                Size = new Size(S(ContentWidth), cardHeight + 2 * line),
                Margin = new Padding(0, 0, 0, S(24))
            };
            tiles.Controls.Add(HomeCard(line, line, cardWidth, cardHeight, "01", "home.bench.title", "home.bench.desc", "home.bench.chip", "home.bench.button", true, "benchmark"));
            tiles.Controls.Add(HomeCard(2 * line + cardWidth, line, cardWidth, cardHeight, "02", "home.inv.title", "home.inv.desc", "home.inv.chip", "home.inv.button", false, "inventory"));
            tiles.Controls.Add(HomeCard(3 * line + 2 * cardWidth, line, lastWidth, cardHeight, "03", "home.burn.title", "home.burn.desc", "home.burn.chip", "home.burn.button", false, "burnin"));
            stack.Controls.Add(tiles);

            FlowLayoutPanel ready = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                BackColor = Theme.Background,
                Margin = new Padding(S(6), 0, 0, 0)
            };
            Panel readyDot = Theme.Dot(Theme.Success, 8);
            readyDot.Margin = new Padding(0, S(5), S(10), 0);
            ready.Controls.Add(readyDot);
            // The ready message changes when the constructor received a note about the output
            // folder.
            ready.Controls.Add(Paragraph(Strings.T(string.IsNullOrEmpty(_outputNote) ? "home.ready" : "home.readyNote"), 9f, Theme.Muted, S(ContentWidth) - S(30)));
            stack.Controls.Add(ready);

            Panel dataRow = new Panel
            {
                Size = new Size(S(ContentWidth), S(34)),
                BackColor = Theme.Background,
                Margin = new Padding(S(6), S(14), 0, 0)
            };
            Button updateButton = Theme.OutlineButton(Strings.T("cmp.update.button"));
            updateButton.Click += delegate { UpdateComparisonData(); };
            dataRow.Controls.Add(updateButton);
            updateButton.PerformLayout();
            // The update button is right-aligned after PerformLayout gives it a size. The status
            // label then takes all the width to its left.
            updateButton.Location = new Point(S(ContentWidth) - S(6) - updateButton.Width, (S(34) - updateButton.Height) / 2);
            _dataStatus = new Label
            {
                Text = _dataStatusOverride ?? ComparisonStatusText(),
                Font = Theme.Body(9f),
                ForeColor = Theme.Muted,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(0, 0),
                Size = new Size(updateButton.Location.X - S(12), S(34))
            };
            dataRow.Controls.Add(_dataStatus);
            stack.Controls.Add(dataRow);
        }

        /// <summary>
        /// Summarises the stored comparison data, or returns the "none" text when no data is
        /// loaded.
        /// </summary>
        private static string ComparisonStatusText()
        {
            Baselines entry = Baselines.Current;
            if (entry == null)
            {
                return Strings.T("cmp.status.none");
            }
            // Keeps the first ten characters of GeneratedAt. A shorter or null value is passed on
            // unchanged.
            string date = entry.GeneratedAt != null && entry.GeneratedAt.Length >= 10
                ? entry.GeneratedAt.Substring(0, 10)
                : entry.GeneratedAt;
            string status = Strings.F("cmp.status", date, Strings.Plural(entry.Runs, "cmp.runs"));
            // Data whose Source is "file" gets an extra marker in the status text.
            if (entry.Source == "file")
            {
                status += " " + Strings.T("cmp.status.file");
            }
            return status;
        }

        /// <summary>
        /// Safe to call from the download task: off the UI thread it re-posts itself with
        /// BeginInvoke and returns. The text is stored even when the label has been disposed by a
        /// later render.
        /// </summary>
        private void SetDataStatus(string text, Color color)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, Color>(SetDataStatus), text, color);
                return;
            }
            _dataStatusOverride = text;
            if (_dataStatus != null && !_dataStatus.IsDisposed)
            {
                _dataStatus.Text = text;
                _dataStatus.ForeColor = color;
            }
        }

        /// <summary>
        /// Asks first, then downloads new comparison data on a pool task and reports the outcome
        /// through SetDataStatus. It does nothing while a download or a run is active.
        /// </summary>
        private void UpdateComparisonData()
        {
            if (_updating || _busy)
            {
                return;
            }
            DialogResult answer = MessageBox.Show(this, Strings.T("cmp.update.confirm"), Strings.T("app.title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }
            _updating = true;
            SetDataStatus(Strings.T("cmp.update.downloading"), Theme.Muted);
            // Every status update from this task goes through SetDataStatus, which marshals it to
            // the UI thread.
            Task.Factory.StartNew(delegate
            {
                try
                {
                    Baselines entry = Baselines.DownloadUpdate();
                    // DownloadUpdate returning null is reported as "same data", using the current
                    // entry's date, or an empty date when there is none.
                    if (entry == null)
                    {
                        Baselines current = Baselines.Current;
                        string date = current != null && current.GeneratedAt != null && current.GeneratedAt.Length >= 10
                            ? current.GeneratedAt.Substring(0, 10)
                            : string.Empty;
                        SetDataStatus(Strings.F("cmp.update.same", date), Theme.Success);
                    }
                    else
                    {
                        string date = entry.GeneratedAt.Length >= 10 ? entry.GeneratedAt.Substring(0, 10) : entry.GeneratedAt;
                        SetDataStatus(Strings.F("cmp.update.done", date, Strings.Plural(entry.Runs, "cmp.runs")), Theme.Success);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the download becomes a failure status in the support
                    // colour; nothing is rethrown.
                    SetDataStatus(Strings.F("cmp.update.failed", ex.Message), Theme.Support);
                }
                finally
                {
                    // Cleared in finally on the worker thread, so a failed download still allows
                    // another attempt.
                    _updating = false;
                }
            });
        }

        /// <summary>
        /// Builds one clickable home card. The whole card, its labels, its button and (for
        /// benchmark and inventory) its chip all start the task. The burn-in card instead gets two
        /// mode chips that only change BurnInMode.
        /// </summary>
        private Panel HomeCard(int x, int y, int width, int height, string index, string titleKey, string descKey,
            string chipKey, string buttonKey, bool primary, string task)
        {
            Panel card = new Panel
            {
                BackColor = Theme.Surface,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Cursor = Cursors.Hand
            };
            // Burn-in has its own start path; any other task name is run as a one-item task list.
            EventHandler goTask = delegate
            {
                if (task == "burnin")
                {
                    StartBurnIn();
                }
                else
                {
                    RunTasks(new string[] { task });
                }
            };
            card.Click += goTask;

            Label number = new Label
            {
                Text = index,
                Font = Theme.Headline(14f),
                ForeColor = Theme.Accent,
                AutoSize = true,
                Location = new Point(S(24), S(22))
            };
            Label head = new Label
            {
                Text = Strings.T(titleKey).ToUpperInvariant(),
                Font = Theme.Headline(12.5f),
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(S(24), S(62))
            };
            Label desc = Paragraph(Strings.T(descKey), 9f, Theme.Muted, width - S(48));
            desc.Location = new Point(S(24), S(92));

            Button button = primary ? Theme.AccentButton(Strings.T(buttonKey)) : Theme.OutlineAccentButton(Strings.T(buttonKey));
            button.Click += goTask;

            card.Controls.Add(button);
            button.PerformLayout();
            // The button is pinned S(24) from the card's bottom-right corner. It is laid out first
            // so that the chips can be stacked above it.
            button.Location = new Point(width - S(24) - button.Width, height - S(24) - button.Height);
            card.Controls.Add(number);
            card.Controls.Add(head);
            card.Controls.Add(desc);
            foreach (Control part in new Control[] { number, head, desc })
            {
                part.Click += goTask;
            }

            // The burn-in card gets two selectable mode chips instead of the plain chip. The
            // all-threads chip sits just above the button and the single-thread chip above that.
            if (task == "burnin")
            {
                Chip single = new Chip(Strings.T("burn.mode.single"), true);
                Chip all = new Chip(Strings.T("burn.mode.all"), true);
                // The initial selection mirrors the static mode, so the choice is kept when the
                // home screen is rebuilt.
                single.Selected = BurnInMode == "single";
                all.Selected = !single.Selected;
                // Clicking a chip only switches the mode and the highlight. These chips are not
                // wired to goTask, so choosing a mode does not start the test.
                single.Click += delegate { BurnInMode = "single"; single.Selected = true; all.Selected = false; };
                all.Click += delegate { BurnInMode = "all"; all.Selected = true; single.Selected = false; };
                all.Location = new Point(S(24), button.Location.Y - S(12) - all.Height);
                single.Location = new Point(S(24), all.Location.Y - S(6) - single.Height);
                card.Controls.Add(single);
                card.Controls.Add(all);
                // Brings the chips in front of controls added earlier, such as the auto-sized
                // description, in case they overlap.
                single.BringToFront();
                all.BringToFront();
            }
            else
            {
                Chip chip = new Chip(Strings.T(chipKey));
                chip.Location = new Point(S(24), button.Location.Y - S(12) - chip.Height);
                chip.Click += goTask;
                card.Controls.Add(chip);
            }

            // Hover colour for the card.
            card.MouseEnter += delegate { card.BackColor = Theme.SurfaceRaised; };
            card.MouseLeave += delegate
            {
                // Moving onto a child control raises MouseLeave on the card, so the colour is
                // restored only once the cursor is truly outside the card's bounds.
                if (!card.ClientRectangle.Contains(card.PointToClient(Cursor.Position)))
                {
                    card.BackColor = Theme.Surface;
                }
            };
            return card;
        }

        // ------------------------------------------------------------- Running

        private void RenderRunning()
        {
            // Running screen: title, a live note, a progress bar with a percentage, one row per
            // step and a log box that fills the remaining height. The fields set here are what
            // UpdateProgress, StepStarted and Log update later.
            FlowLayoutPanel stack = NewStack();
            stack.Controls.Add(EyebrowWithDot(Strings.T("run.eyebrow"), Theme.Accent));
            Label title = Theme.Title(Strings.T(_runKind == "benchmark" ? "run.bench.title" : "run.inv.title"), 21f);
            title.Margin = new Padding(0, 0, 0, S(8));
            stack.Controls.Add(title);

            _runNote = Paragraph(RunNoteText(), 9f, Theme.Muted, S(ContentWidth));
            _runNote.Margin = new Padding(0, 0, 0, S(14));
            stack.Controls.Add(_runNote);

            Panel progress = new Panel
            {
                Size = new Size(S(ContentWidth), S(16)),
                BackColor = Theme.Background,
                Margin = new Padding(0, 0, 0, S(14))
            };
            _progressBar = new FlatBar { Location = new Point(0, S(5)), Size = new Size(S(ContentWidth) - S(56), S(6)) };
            _progressLabel = new Label
            {
                Text = "0 %",
                Font = Theme.Body(8.5f),
                ForeColor = Theme.Muted,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(S(ContentWidth) - S(50), 0),
                Size = new Size(S(50), S(16))
            };
            progress.Controls.Add(_progressBar);
            progress.Controls.Add(_progressLabel);
            stack.Controls.Add(progress);

            int line = Math.Max(1, S(1));
            int rowHeight = S(34);
            Panel steps = new Panel
            {
                Size = new Size(S(ContentWidth), _stepKeys.Length * rowHeight + line),
                BackColor = Theme.Background,
                Margin = new Padding(0, 0, 0, S(14))
            };
            steps.Controls.Add(HorizontalLine(0, S(ContentWidth)));
            _stepRows = new StepRow[_stepKeys.Length];
            for (int i = 0; i < _stepKeys.Length; i++)
            {
                // Each row shows the step's localised name and its planned seconds.
                StepRow row = new StepRow(Strings.T("step." + _stepKeys[i]), _stepSeconds[i] + " s");
                row.Location = new Point(0, line + i * rowHeight);
                row.Width = S(ContentWidth);
                // Row states are derived from _activeStep, so a re-render in the middle of a run
                // shows the same done, active and pending pattern.
                row.State = i < _activeStep ? StepState.Done : (i == _activeStep ? StepState.Active : StepState.Pending);
                steps.Controls.Add(row);
                _stepRows[i] = row;
            }
            stack.Controls.Add(steps);

            // Adds up the fixed heights placed above the log box (padding, eyebrow, title, note,
            // progress bar, steps and margins) so the log takes the remaining space, but never
            // less than S(60).
            int used = S(24) + S(18) + S(4) + S(36) + S(8) + S(22) + S(14) + S(16) + S(14) + steps.Height + S(14) + S(16);
            int fill = Math.Max(S(60), S(WindowHeight) - S(HeaderHeight) - S(FooterHeight) - used);
            _logBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.SurfaceRaised,
                ForeColor = Theme.Muted,
                Font = Theme.Mono(8.5f),
                ScrollBars = ScrollBars.Vertical,
                Size = new Size(S(ContentWidth), fill),
                Margin = new Padding(0),
                TabStop = false
            };
            // Refills the new log box from the saved lines, because Render replaces the previous
            // box.
            _logBox.Text = string.Join(Environment.NewLine, _logLines.ToArray());
            stack.Controls.Add(_logBox);
            ScrollLogToEnd();
            UpdateProgress();
        }

        /// <summary>
        /// Inventory runs show a fixed note. Benchmark runs show the planned seconds still
        /// remaining, never below 0.
        /// </summary>
        private string RunNoteText()
        {
            if (_runKind != "benchmark")
            {
                return Strings.T("run.inv.note");
            }
            // Example: with steps of 10, 20 and 30 s, step 1 active and 5 s into it, the progress
            // is 10 + 5 = 15 s, so 60 − 15 = 45 s remain.
            int remaining = Math.Max(0, (int)Math.Round(_stepSeconds.Sum() - ProgressSeconds()));
            return Strings.F("run.bench.note", remaining);
        }

        /// <summary>
        /// Estimates progress in seconds from the plan, not from real work done.
        /// </summary>
        private double ProgressSeconds()
        {
            double total = 0;
            // Adds the full planned time of every finished step.
            for (int i = 0; i < _stepSeconds.Length && i < _activeStep; i++) total += _stepSeconds[i];
            if (_activeStep >= 0 && _activeStep < _stepSeconds.Length)
            {
                // Time in the active step is capped at its planned length, so a step that runs
                // long does not push the estimate into the next step.
                total += Math.Min(_stepTimer.Elapsed.TotalSeconds, _stepSeconds[_activeStep]);
            }
            return total;
        }

        /// <summary>
        /// Driven by the timer and by StepStarted. It returns unless the running screen's controls
        /// are live.
        /// </summary>
        private void UpdateProgress()
        {
            if (_screen != Screen.Running || _progressBar == null || _progressBar.IsDisposed)
            {
                return;
            }
            // Math.Max avoids dividing by zero when the plan has no steps or all its steps are
            // planned at zero seconds.
            double total = Math.Max(1, _stepSeconds.Sum());
            // Progress stops at 99 % so the screen never claims completion before the result
            // screen replaces it. Example: 15 of 60 s gives 0.25, shown as "25 %".
            double fraction = Math.Min(0.99, ProgressSeconds() / total);
            _progressBar.Value = fraction;
            _progressLabel.Text = ((int)Math.Round(fraction * 100)).ToString(CultureInfo.InvariantCulture) + " %";
            _runNote.Text = RunNoteText();
        }

        private void ScrollLogToEnd()
        {
            if (_logBox != null && !_logBox.IsDisposed)
            {
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Formats a JSON value for display using the invariant culture. Doubles get at most two
        /// decimals (3.456 gives "3.46", 16.0 gives "16"). Null stays null, so callers can chain a
        /// fallback with ??.
        /// </summary>
        private static string Str(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is double)
            {
                return ((double)value).ToString("0.##", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a JSON value as a double. Null, or anything Convert cannot turn into a number,
        /// becomes 0 instead of throwing.
        /// </summary>
        private static double Num(object value)
        {
            if (value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Shortens a CPU model string for display. Example: "Brand(TM) X9 8-Core Processor" loses
        /// "(TM)", then the trailing " 8-Core Processor", leaving "Brand X9". Blank input returns
        /// null.
        /// </summary>
        private static string ShortCpu(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return null;
            }
            // The first pass removes trademark marks. The second removes one trailing suffix such
            // as "CPU", "Processor" or everything from "@" onward. The third removes "CPU" or
            // "Processor" in the middle of the name.
            string clean = Regex.Replace(model, @"\((R|TM|C)\)|®|™", string.Empty);
            clean = Regex.Replace(clean, @"\s+(CPU|Processor|with Radeon Graphics|\d+-Core Processor|@.*)$", string.Empty, RegexOptions.IgnoreCase);
            clean = Regex.Replace(clean, @"\s+(CPU|Processor)\s+", " ", RegexOptions.IgnoreCase);
            return Wmi.CollapseWhitespace(clean);
        }

        /// <summary>
        /// Joins the non-blank parts with " · ". It also drops the literal "Unknown", so missing
        /// fields do not leave empty separators.
        /// </summary>
        private static string JoinParts(params string[] parts)
        {
            return string.Join(" · ", parts.Where(delegate (string part) { return !string.IsNullOrWhiteSpace(part) && part != "Unknown"; }).ToArray());
        }

        // ---------------------------------------------------- Benchmark result

        private void RenderBenchmarkResult()
        {
            // Benchmark result screen. It shows the total score and its percentile against the
            // baselines next to a spec list, then four sub-score bars, each compared with a
            // matched reference where one is found. It casts Metrics, Temperature, ScoreDetails,
            // SubScores, Cpu, Memory and Disk to JsonObject, so the result must contain all of
            // them.
            JsonObject result = _benchmarkResult;
            FlowLayoutPanel stack = NewStack();
            stack.Controls.Add(EyebrowWithDot(Strings.T("bench.eyebrow"), Theme.Success));
            Label title = Theme.Title(Strings.T("bench.title"), 21f);
            title.Margin = new Padding(0, 0, 0, S(14));
            stack.Controls.Add(title);

            // Width of the left column holding the score, its note and the comparison. The spec
            // list takes the rest of the content width.
            int side = S(276);

            Panel headline = new Panel { Size = new Size(S(ContentWidth), S(150)), BackColor = Theme.Background, Margin = new Padding(0, 0, 0, S(10)) };
            Label number = new Label
            {
                Text = Strings.Number(Num(result.Get("BenchmarkScore"))),
                Font = Theme.Headline(46f),
                ForeColor = Theme.Accent,
                AutoSize = true,
                Location = new Point(-S(4), 0)
            };
            headline.Controls.Add(number);

            Label subNote = Paragraph(JoinParts(
                Strings.T("bench.points"),
                Str(result.Get("ComputerName")),
                Str(result.Get("Timestamp"))), 8.5f, Theme.Muted, side - S(16));
            subNote.Location = new Point(0, S(84));
            headline.Controls.Add(subNote);

            Baselines baselines = Baselines.Current;
            double score = Num(result.Get("BenchmarkScore"));
            // The comparison is skipped when no baseline data is loaded.
            double? percentile = baselines == null ? null : baselines.PercentBelow(score);
            string cmpText;
            Color cmpColor = Theme.Text;
            // Cases: no percentile gives a muted "no comparison" text, 90 or more gives "top", 10
            // or less gives "bottom", and anything in between shows a rounded percentage.
            if (percentile == null)
            {
                cmpText = Strings.T("cmp.none");
                cmpColor = Theme.Muted;
            }
            else if (percentile.Value >= 90)
            {
                cmpText = Strings.T("cmp.top");
            }
            else if (percentile.Value <= 10)
            {
                cmpText = Strings.T("cmp.bottom");
            }
            else
            {
                // Rounds to the nearest multiple of five with Math.Round's default half-to-even
                // rule. 62.4 gives 12.48, then 12, then "60"; 62.5 gives 12.5, then 12, then "60"
                // as well.
                cmpText = Strings.F("cmp.faster", ((int)Math.Round(percentile.Value / 5d)) * 5);
            }
            Label compare = Paragraph(cmpText, 9f, cmpColor, side - S(16));
            compare.Font = Theme.BodyBold(9f);
            compare.Location = new Point(0, S(108));
            headline.Controls.Add(compare);

            JsonObject metrics = (JsonObject)result.Get("Metrics");
            JsonObject temperature = (JsonObject)metrics.Get("Temperature");
            // The peak-temperature text uses the recorded sensor name, or the temperature source
            // from Metrics when there is none. With no recorded peak it shows the no-sensor text.
            string tempPeak = result.Get("CpuTemperaturePeakC") != null
                ? Strings.F("bench.peak", Str(result.Get("CpuTemperaturePeakC")), Str(result.Get("CpuTemperatureSensor")) ?? Str(temperature.Get("Source")))
                : Strings.T("bench.noSensor");
            string ramLine = JoinParts(Str(result.Get("RamGB")) + " GB", Str(result.Get("RamType")), Str(result.Get("RamSpeedMHz")) != "Unknown" ? Str(result.Get("RamSpeedMHz")) + " MHz" : null);
            string diskLine = JoinParts(Str(result.Get("DiskType")), Str(result.Get("DiskModel")), result.Get("DiskSizeGB") != null ? Strings.Number(Num(result.Get("DiskSizeGB"))) + " GB" : null);

            KeyValueList specs = new KeyValueList(new string[][]
            {
                new string[] { Strings.T("bench.cpu"), Str(result.Get("CpuModel")) ?? Strings.T("unknown") },
                new string[] { Strings.T("bench.ram"), ramLine },
                new string[] { Strings.T("bench.disk"), diskLine },
                new string[] { Strings.T("bench.os"), JoinParts(Str(result.Get("OsCaption")), Str(result.Get("OsVersion"))) },
                new string[] { Strings.T("bench.temp"), tempPeak }
            });
            specs.Location = new Point(side, 0);
            specs.Width = S(ContentWidth) - side;
            headline.Controls.Add(specs);
            stack.Controls.Add(headline);

            TrackedLabel componentTitle = Theme.Tracked(Strings.T("bench.subscores"), 7.5f, Theme.Muted);
            componentTitle.Margin = new Padding(0, 0, 0, S(6));
            stack.Controls.Add(componentTitle);

            JsonObject scoreDetails = (JsonObject)result.Get("ScoreDetails");
            JsonObject subScores = (JsonObject)scoreDetails.Get("SubScores");
            JsonObject cpu = (JsonObject)metrics.Get("Cpu");

            double subSingle = Num(subScores.Get("SingleCore"));
            double subMulti = Num(subScores.Get("MultiCore"));
            double subMemory = Num(subScores.Get("Memory"));
            double subDisk = Num(subScores.Get("Disk"));

            // Each baseline lookup may return null; a missing match leaves that sub-score without
            // a reference.
            CpuBaseline cpuBase = baselines != null ? baselines.FindCpu(Str(result.Get("CpuModel"))) : null;
            MemoryBaseline memBase = baselines != null ? baselines.FindMemory(Str(result.Get("RamType")), Str(result.Get("RamSpeedMHz"))) : null;
            DiskBaseline diskBase = baselines != null ? baselines.FindDisk(Str(result.Get("DiskType")), Str(result.Get("DiskModel"))) : null;
            double?[] refs = new double?[] { cpuBase != null ? cpuBase.Single : null,
                cpuBase != null ? cpuBase.Multi : null,
                memBase != null ? memBase.Score : null,
                diskBase != null ? diskBase.Score : null };
            double[] subs = new double[] { subSingle, subMulti, subMemory, subDisk };
            // All bars share one scale: the largest sub-score or reference value, but at least 1.
            // The longest bar then fills its track, and a zero sub-score cannot cause a division
            // by zero.
            double scale = 1;
            for (int j = 0; j < subs.Length; j++)
            {
                scale = Math.Max(scale, subs[j]);
                if (refs[j].HasValue)
                {
                    scale = Math.Max(scale, refs[j].Value);
                }
            }
            string[] labels = new string[] { Strings.T("bench.single"), Strings.T("bench.multi"), Strings.T("bench.memory"), Strings.T("bench.diskScore") };
            string[] rawTexts = new string[]
            {
                Strings.Number(Num(cpu.Get("SingleCoreHashMBps"))) + " MB/s",
                Strings.Number(Num(cpu.Get("MultiCoreHashMBps"))) + " MB/s",
                Strings.Number(Num(((JsonObject)metrics.Get("Memory")).Get("CopyMBps"))) + " MB/s",
                Strings.Number(Num(((JsonObject)metrics.Get("Disk")).Get("MixedMBps"))) + " MB/s"
            };

            int scoreLine = Math.Max(1, S(1));
            int scoreRowHeight = S(34);
            Panel scoreRows = new Panel
            {
                Size = new Size(S(ContentWidth), 4 * scoreRowHeight + scoreLine),
                BackColor = Theme.Background,
                Margin = new Padding(0, 0, 0, S(6))
            };
            scoreRows.Controls.Add(HorizontalLine(0, S(ContentWidth)));
            for (int i = 0; i < subs.Length; i++)
            {
                string detail = rawTexts[i];
                Color tone = Theme.Muted;
                double? refValue = null;
                // A reference of 0 is treated as missing, which avoids dividing by zero below.
                if (refs[i].HasValue && refs[i].Value > 0)
                {
                    double p = subs[i] / refs[i].Value;
                    // Example: a sub-score of 850 against a reference of 1000 gives p = 0.85 and
                    // delta = −15, displayed with a true minus sign as "−15 %".
                    int delta = (int)Math.Round((p - 1) * 100);
                    string sign = delta >= 0 ? "+" : "−";
                    detail = Strings.F("cmp.delta", sign + Math.Abs(delta).ToString(CultureInfo.InvariantCulture) + " %", Strings.Number(refs[i].Value));
                    // Below 75 % of the reference uses the support colour, 75 % up to 85 % uses
                    // the accent colour, and 85 % or more uses the success colour. The example
                    // above, p = 0.85, is therefore shown in the success colour.
                    tone = p < 0.75 ? Theme.Support : (p < 0.85 ? Theme.Accent : Theme.Success);
                    // The reference marker is placed on the same scale as the bars.
                    refValue = refs[i].Value / scale;
                }
                ScoreBarRow row = new ScoreBarRow(labels[i], Strings.Number(subs[i]), detail, subs[i] / scale, refValue, tone);
                row.Height = scoreRowHeight;
                row.Location = new Point(0, scoreLine + i * scoreRowHeight);
                row.Width = S(ContentWidth);
                scoreRows.Controls.Add(row);
            }
            stack.Controls.Add(scoreRows);

            // The legend names which baselines were matched and describes the comparison data set.
            // When none of the three matched, it shows a fallback text.
            if (baselines != null)
            {
                string[] parts = new string[3];
                parts[0] = cpuBase == null ? null : Strings.F("cmp.legend.cpu", ShortCpu(cpuBase.Model), Strings.Plural(cpuBase.Samples, "cmp.samples"));
                parts[1] = memBase == null ? null : Strings.F("cmp.legend.memory", memBase.Label);
                parts[2] = diskBase == null ? null : Strings.F("cmp.legend.disk", diskBase.Label);
                string legend = JoinParts(parts);
                string legendText = legend.Length > 0 ? Strings.F("cmp.legend", legend) + "." : Strings.T("cmp.legend.none");
                // When the other baselines matched but the CPU did not, a hint shows the minimum
                // sample count a CPU needs.
                if (cpuBase == null && legend.Length > 0)
                {
                    legendText += " " + Strings.F("cmp.legend.noCpu", baselines.MinSamples);
                }
                string dataDate = baselines.GeneratedAt != null && baselines.GeneratedAt.Length >= 10
                    ? baselines.GeneratedAt.Substring(0, 10)
                    : baselines.GeneratedAt;
                legendText += " " + Strings.F("cmp.data", dataDate, Strings.Plural(baselines.Runs, "cmp.runs"));
                Label legendLabel = Paragraph(legendText, 8f, Theme.Muted, S(ContentWidth));
                legendLabel.Margin = new Padding(0, 0, 0, S(4));
                stack.Controls.Add(legendLabel);
            }

            stack.Controls.Add(Paragraph(Strings.T("bench.footnote"), 8f, Theme.Muted, S(ContentWidth)));
        }

        // ----------------------------------------------------- Inventory result

        private void RenderInventoryResult()
        {
            // Inventory summary. It shows six cards in a three-by-two grid, built from the saved
            // inventory result. List fields that are absent become empty lists, so their counts
            // read 0.
            JsonObject result = _inventoryResult;
            FlowLayoutPanel stack = NewStack();
            stack.Controls.Add(EyebrowWithDot(Strings.T("inv.eyebrow"), Theme.Success));

            Label title = Theme.Title(Str(result.Get("ComputerName")) ?? SystemInfo.ComputerName, 21f);
            title.Margin = new Padding(0, 0, 0, S(4));
            stack.Controls.Add(title);

            string installDate = Str(result.Get("OsInstallDate"));
            Label subNote = Paragraph(JoinParts(Str(result.Get("Timestamp")), Str(result.Get("OsCaption")),
                installDate != null ? Strings.F("inv.installed", installDate.Length >= 10 ? installDate.Substring(0, 10) : installDate) : null), 9f, Theme.Muted, S(ContentWidth));
            subNote.Margin = new Padding(0, 0, 0, S(18));
            stack.Controls.Add(subNote);

            List<object> disks = (List<object>)result.Get("Disks") ?? new List<object>();
            List<object> batteries = (List<object>)result.Get("Batteries") ?? new List<object>();
            List<object> monitors = (List<object>)result.Get("Monitors") ?? new List<object>();
            List<object> printers = (List<object>)result.Get("Printers") ?? new List<object>();
            List<object> adapters = (List<object>)result.Get("DisplayAdapters") ?? new List<object>();
            List<object> software = (List<object>)result.Get("InstalledSoftware") ?? new List<object>();

            string cpuExtra = JoinParts(
                Strings.Plural((long)Num(result.Get("CpuCores")), "inv.cores"),
                Strings.Plural((long)Num(result.Get("CpuLogicalProcessors")), "inv.threads"),
                result.Get("CpuReleaseYear") != null ? Strings.F("inv.year", Str(result.Get("CpuReleaseYear")), Str(result.Get("CpuAgeYears"))) : null);
            // The RAM size and type are joined by JoinParts, then the separator is swapped for a
            // plain space so they read as one value.
            string ramValue = JoinParts(result.Get("RamGB") != null ? Str(result.Get("RamGB")) + " GB" : Strings.T("unknown"), Str(result.Get("RamType"))).Replace(" · ", " ");
            string ramExtra = JoinParts(Strings.Plural((long)Num(result.Get("RamModules")), "inv.modules"),
                Str(result.Get("RamSpeedMHz")) != "Unknown" ? Str(result.Get("RamSpeedMHz")) + " MHz" : null);
            // Total disk size across all disks. It is omitted from the text when the sum is 0.
            double totalSizeGB = disks.Sum(delegate (object d) { return Num(((JsonObject)d).Get("SizeGB")); });
            string disksValue = JoinParts(Strings.Plural(disks.Count, "inv.diskCount"), totalSizeGB > 0 ? Strings.Number(totalSizeGB) + " GB" : null);
            // The system disk is the first disk flagged IsSystem, otherwise the first disk. The
            // "(system)" suffix appears only when the chosen disk really carries the flag.
            JsonObject systemDisk = disks.Cast<JsonObject>().FirstOrDefault(delegate (JsonObject d) { return Convert.ToBoolean(d.Get("IsSystem") ?? false); })
                ?? disks.Cast<JsonObject>().FirstOrDefault();
            string disksExtra = systemDisk == null ? string.Empty : JoinParts(Str(systemDisk.Get("Type")), Str(systemDisk.Get("Model"))).Replace(" · ", " ")
                + (Convert.ToBoolean(systemDisk.Get("IsSystem") ?? false) ? " (" + Strings.T("inv.system") + ")" : string.Empty);

            string batteryValue;
            string batteryExtra;
            Color batteryTone = Theme.Text;
            if (batteries.Count == 0)
            {
                batteryValue = Strings.T("inv.noBattery");
                batteryExtra = string.Empty;
                batteryTone = Theme.Muted;
            }
            else
            {
                // Only the first battery is shown.
                JsonObject battery = (JsonObject)batteries[0];
                object health = battery.Get("HealthPercent");
                if (health != null)
                {
                    batteryValue = Str(health) + " %";
                    // Health below 80 % switches both the colour and the wording to the low state.
                    // Example: 79 gives the low text, 80 gives the good text.
                    batteryTone = Num(health) < 80 ? Theme.Support : Theme.Accent;
                    batteryExtra = JoinParts(Strings.T(Num(health) < 80 ? "inv.batteryLow" : "inv.batteryGood"),
                        battery.Get("CycleCount") != null ? Strings.Plural((long)Num(battery.Get("CycleCount")), "inv.cycles") : null);
                }
                else
                {
                    batteryValue = Str(battery.Get("Name")) ?? Strings.T("inv.battery");
                    batteryExtra = Strings.T("inv.batteryUnknown");
                }
            }

            // The card shows the monitor count, followed by the non-empty model names joined with
            // commas.
            string monitorsValue = monitors.Count.ToString(CultureInfo.InvariantCulture);
            string monitorsExtra = string.Join(", ", monitors.Cast<JsonObject>().Select(delegate (JsonObject m)
            {
                return Str(m.Get("Model"));
            }).Where(delegate (string m) { return !string.IsNullOrEmpty(m); }).ToArray());

            string peripheralsExtra = JoinParts(Strings.Plural(printers.Count, "inv.printers"), Strings.Plural(adapters.Count, "inv.adapters"));

            int infoLine = Math.Max(1, S(1));
            int infoHeight = S(92);
            int infoWidth = (S(ContentWidth) - 4 * infoLine) / 3;
            int infoLastWidth = S(ContentWidth) - 4 * infoLine - 2 * infoWidth;
            Panel grid = new Panel
            {
                BackColor = Theme.Line,
                Size = new Size(S(ContentWidth), 2 * infoHeight + 3 * infoLine),
                Margin = new Padding(0, 0, 0, S(18))
            };
            InfoCard[] cards = new InfoCard[]
            {
                new InfoCard(Strings.T("inv.cpu"), ShortCpu(Str(result.Get("CpuModel"))) ?? Strings.T("unknown"), cpuExtra, Theme.Text),
                new InfoCard(Strings.T("inv.ram"), ramValue, ramExtra, Theme.Text),
                new InfoCard(Strings.T("inv.disks"), disksValue, disksExtra, Theme.Text),
                new InfoCard(Strings.T("inv.battery"), batteryValue, batteryExtra, batteryTone),
                new InfoCard(Strings.T("inv.monitors"), monitorsValue, monitorsExtra, Theme.Text),
                new InfoCard(Strings.T("inv.software"), software.Count.ToString(CultureInfo.InvariantCulture), peripheralsExtra, Theme.Text)
            };
            // i % 3 gives the column and i / 3 gives the row; for example, card 4 lands at column
            // 1, row 1. The third column takes the remainder width, as on the home tiles.
            for (int i = 0; i < cards.Length; i++)
            {
                int column = i % 3;
                int row = i / 3;
                cards[i].Location = new Point(infoLine + column * (infoWidth + infoLine), infoLine + row * (infoHeight + infoLine));
                cards[i].Size = new Size(column == 2 ? infoLastWidth : infoWidth, infoHeight);
                grid.Controls.Add(cards[i]);
            }
            stack.Controls.Add(grid);

            stack.Controls.Add(Paragraph(Strings.T("inv.note"), 8.5f, Theme.Muted, S(ContentWidth)));
        }

        // ------------------------------------------------------------- Burn-in

        private static string FormatElapsed(TimeSpan t)
        {
            // Hours are not wrapped at 24. A run of 25 h 3 min 7 s shows as "25:03:07".
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        /// <summary>
        /// Sets up a burn-in and shows its screen at once. The load itself starts only after the
        /// temperature probe has been warmed on a pool task. It is ignored while another run is
        /// active.
        /// </summary>
        private void StartBurnIn()
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            _burnInCancelled = false;
            _burnInSamples.Clear();
            _burnInResult = null;
            _burnInProbe = new TemperatureProbe();
            // Single mode loads one thread. All mode loads one thread per logical processor,
            // capped at 64.
            _burnIn = new BurnInWorker(BurnInMode == "single" ? 1 : Math.Min(64, Environment.ProcessorCount));
            _burnInStartedAt = SystemInfo.Timestamp();
            CpuInfo cpu = SystemInfo.GetCpu();
            // The maximum clock in GHz is stored in MHz. Example: 3.2 GHz becomes 3200 MHz. It
            // becomes 0 when unknown.
            _burnInNominalMHz = cpu.MaxGHz.HasValue ? cpu.MaxGHz.Value * 1000d : 0;
            _screen = Screen.BurnIn;
            Render();

            // The provider is warmed up off the UI thread; meanwhile the operator's stop
            // button stays responsive and stopping aborts before any load is applied.
            TemperatureProbe probe = _burnInProbe;
            BurnInWorker worker = _burnIn;
            Task.Factory.StartNew(delegate
            {
                try { probe.Sample(); } catch { }
            }).ContinueWith(delegate
            {
                // Runs on the UI thread. It gives up if the user stopped during the warm-up, or if
                // a different worker has replaced this one in the meantime.
                if (_burnInCancelled || !ReferenceEquals(worker, _burnIn))
                {
                    return;
                }
                // The start time is set again here so the recorded start is when load began, not
                // when the warm-up began.
                _burnInStartedAt = SystemInfo.Timestamp();
                worker.Start();
                // Takes a first sample at once rather than waiting two seconds for the first timer
                // tick.
                BurnInTick();
                _burnInTimer.Start();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Ends a burn-in in one of three ways. During the warm-up it cancels and returns home.
        /// While a sample is in flight it defers to ApplyBurnInSample. Otherwise it takes a final
        /// sample, stops the worker, and builds and saves the result.
        /// </summary>
        private void StopBurnIn(bool confirm)
        {
            if (_burnIn == null)
            {
                return;
            }
            // The worker has not started yet, so this is still the warm-up. Setting the flag makes
            // the pending continuation skip starting the load.
            if (!_burnIn.IsRunning)
            {
                _burnInCancelled = true;
                _burnInTimer.Stop();
                _busy = false;
                _screen = Screen.Home;
                Render();
                return;
            }
            if (confirm)
            {
                DialogResult answer = MessageBox.Show(this, Strings.T("burn.stopConfirm"), Strings.T("app.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
            }
            // The timer is stopped before either branch, so no new tick can start a sample during
            // the stop.
            _burnInTimer.Stop();
            // With no sample in flight, a final sample is read here on the UI thread, so the
            // result covers the load right up to the stop.
            if (!_burnInSampling)
            {
                BurnInSample final = new BurnInSample { Seconds = _burnIn.Elapsed.TotalSeconds };
                try
                {
                    TemperatureSample processor = _burnInProbe.Sample();
                    if (processor != null) final.TemperatureC = processor.Celsius;
                }
                catch { }
                double? battery;
                bool? mains;
                BurnInWorker.ReadBattery(out battery, out mains);
                final.BatteryPercent = battery;
                final.OnMains = mains;
                final.HashMBps = _burnIn.TakeIntervalMBps();
                final.ClockMHz = BurnInWorker.ReadClockMHz(_burnInNominalMHz);
                _burnInSamples.Add(final);
            }
            else
            {
                // The sample in flight is kept: ApplyBurnInSample finishes the stop.
                _burnInStopPending = true;
                return;
            }
            _burnIn.Stop();
            try
            {
                // The stop reason is recorded as "user". On an exception the user sees a warning,
                // and the screen falls back to home only if no result object was built.
                _burnInResult = BurnInResult.Build(_burnIn, _burnInSamples, _burnInProbe, _burnInStartedAt, "user", BurnInMode, _burnInNominalMHz);
                _lastPath = BurnInResult.Save(_burnInResult, _outputDirectory);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Strings.F("error", ex.Message), Strings.T("app.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            _busy = false;
            _screen = _burnInResult != null ? Screen.BurnInResult : Screen.Home;
            Render();
        }

        /// <summary>
        /// Runs on each timer tick. It takes a snapshot of temperature, battery, hash rate and
        /// clock on a pool task, and skips the tick when the worker is not running or a sample is
        /// still pending.
        /// </summary>
        private void BurnInTick()
        {
            if (_burnIn == null || !_burnIn.IsRunning || _burnInSampling)
            {
                return;
            }
            _burnInSampling = true;
            // Copies the fields into locals so the background task keeps using this run's objects
            // even if a new burn-in replaces the fields.
            BurnInWorker worker = _burnIn;
            TemperatureProbe probe = _burnInProbe;
            double nominalMHz = _burnInNominalMHz;
            Task.Factory.StartNew(delegate
            {
                BurnInSample snapshot = new BurnInSample();
                try
                {
                    snapshot.Seconds = worker.Elapsed.TotalSeconds;
                    try
                    {
                        TemperatureSample processor = probe.Sample();
                        if (processor != null) snapshot.TemperatureC = processor.Celsius;
                    }
                    catch { }
                    double? battery;
                    bool? mains;
                    BurnInWorker.ReadBattery(out battery, out mains);
                    snapshot.BatteryPercent = battery;
                    snapshot.OnMains = mains;
                    snapshot.HashMBps = worker.TakeIntervalMBps();
                    snapshot.ClockMHz = BurnInWorker.ReadClockMHz(nominalMHz);
                }
                finally
                {
                    // Posted in finally, so even a sample whose reads threw reaches
                    // ApplyBurnInSample. That is where _burnInSampling is cleared; without it,
                    // sampling would stop for good.
                    BeginInvoke(new Action<BurnInSample>(ApplyBurnInSample), snapshot);
                }
            });
        }

        /// <summary>
        /// UI-thread half of BurnInTick. It stores the sample, refreshes the live screen and
        /// finishes a deferred stop.
        /// </summary>
        private void ApplyBurnInSample(BurnInSample sample)
        {
            // Cleared before any early return, so a dropped sample still lets the next tick
            // sample.
            _burnInSampling = false;
            // Drops the sample when there is no worker, or when the worker has stopped and the
            // sample is older than the last stored one, such as the final sample StopBurnIn
            // already added.
            if (_burnIn == null || (!_burnIn.IsRunning && _burnInSamples.Count > 0 && sample.Seconds < _burnInSamples[_burnInSamples.Count - 1].Seconds))
            {
                return;
            }
            _burnInSamples.Add(sample);
            if (_screen == Screen.BurnIn)
            {
                UpdateBurnInCards(false);
                if (_burnInChart != null && !_burnInChart.IsDisposed)
                {
                    FillBurnInChart(_burnInChart);
                    _burnInChart.Invalidate();
                }
            }
            // Completes a stop that arrived while this sample was in flight. The worker is still
            // running, so StopBurnIn takes its final-sample path.
            if (_burnInStopPending)
            {
                _burnInStopPending = false;
                StopBurnIn(false);
            }
        }

        /// <summary>
        /// Rebuilds the chart series from all samples. Temperature is plotted on the left axis and
        /// battery on the right, with elapsed seconds as X. A series is added only if it has
        /// points.
        /// </summary>
        private void FillBurnInChart(LineChart chart)
        {
            chart.Series.Clear();

            ChartSeries tempSeries = new ChartSeries { Label = Strings.T("burn.chartTemp"), Color = Theme.Accent, Unit = "°" };
            ChartSeries batterySeries = new ChartSeries { Label = Strings.T("burn.chartBattery"), Color = Theme.Success, RightAxis = true, Unit = "%" };
            foreach (BurnInSample sample in _burnInSamples)
            {
                if (sample.TemperatureC.HasValue) tempSeries.Points.Add(new KeyValuePair<double, double>(sample.Seconds, sample.TemperatureC.Value));
                if (sample.BatteryPercent.HasValue) batterySeries.Points.Add(new KeyValuePair<double, double>(sample.Seconds, sample.BatteryPercent.Value));
            }
            if (tempSeries.Points.Count > 0)
            {
                chart.Series.Add(tempSeries);
            }
            if (batterySeries.Points.Count > 0)
            {
                chart.Series.Add(batterySeries);
            }
            // Shows the no-sensor text only when samples exist but none of them had either value.
            // Otherwise it shows the waiting text.
            chart.EmptyText = _burnInSamples.Count > 0 && tempSeries.Points.Count == 0 && batterySeries.Points.Count == 0
                ? Strings.T("burn.noSensor")
                : Strings.T("burn.chartEmpty");
        }

        /// <summary>
        /// Refreshes the five burn-in tiles: elapsed time, temperature, battery, clock and load. It
        /// returns while the tiles are missing or disposed.
        /// </summary>
        private void UpdateBurnInCards(bool final)
        {
            if (_burnInCards == null || _burnInCards.Length < 5 || _burnInCards[0].IsDisposed)
            {
                return;
            }
            TimeSpan elapsed = _burnIn != null ? _burnIn.Elapsed : TimeSpan.Zero;
            List<double> withTemp = _burnInSamples.Where(delegate (BurnInSample s) { return s.TemperatureC.HasValue; }).Select(delegate (BurnInSample s) { return s.TemperatureC.Value; }).ToList();
            List<BurnInSample> withBattery = _burnInSamples.Where(delegate (BurnInSample s) { return s.BatteryPercent.HasValue; }).ToList();
            BurnInSample last = _burnInSamples.Count > 0 ? _burnInSamples[_burnInSamples.Count - 1] : null;

            _burnInCards[0].Update(FormatElapsed(elapsed), final ? Strings.T("burn.done") : Strings.F("burn.loadDetail", Strings.Plural(_burnIn != null ? _burnIn.Threads : 0, "inv.threads")), Theme.Text);

            if (withTemp.Count > 0)
            {
                double current = withTemp[withTemp.Count - 1];
                double peak = withTemp.Max();
                // The colour is based on the peak, not the current reading: 95 °C or more uses the
                // support colour, 85 °C or more uses the accent colour.
                Color tone = peak >= 95 ? Theme.Support : (peak >= 85 ? Theme.Accent : Theme.Text);
                _burnInCards[1].Update(current.ToString("0", CultureInfo.InvariantCulture) + " °C",
                    Strings.F("burn.tempDetail", peak.ToString("0", CultureInfo.InvariantCulture), withTemp.Average().ToString("0", CultureInfo.InvariantCulture)), tone);
            }
            else
            {
                _burnInCards[1].Update(Strings.T("burn.noSensor"), Strings.T("burn.noSensorDetail"), Theme.Muted);
            }

            // The battery tile needs the latest sample to carry a battery value. Earlier readings
            // alone do not count.
            if (withBattery.Count > 0 && last != null && last.BatteryPercent.HasValue)
            {
                string power = last.OnMains == true ? Strings.T("burn.charging") : Strings.T("burn.discharging");
                if (withBattery.Count >= 2)
                {
                    BurnInSample first = withBattery[0];
                    double dtHours = (last.Seconds - first.Seconds) / 3600.0;
                    power = Strings.F("burn.batteryRun", first.BatteryPercent.Value.ToString("0", CultureInfo.InvariantCulture), last.BatteryPercent.Value.ToString("0", CultureInfo.InvariantCulture)) + " · " + power;
                    // The drain rate is shown only after more than 0.05 h (3 minutes), only when
                    // explicitly on battery power, and only if the level fell. Example: 80 % to 70
                    // % over 0.5 h gives "20.0" per hour.
                    if (dtHours > 0.05 && last.OnMains == false && first.BatteryPercent.Value > last.BatteryPercent.Value)
                    {
                        power += " · " + Strings.F("burn.drain", ((first.BatteryPercent.Value - last.BatteryPercent.Value) / dtHours).ToString("0.0", CultureInfo.InvariantCulture));
                    }
                }
                // Battery at 10 % or less uses the support colour; 25 % or less uses the accent
                // colour.
                Color tone = last.BatteryPercent.Value <= 10 ? Theme.Support : (last.BatteryPercent.Value <= 25 ? Theme.Accent : Theme.Text);
                _burnInCards[2].Update(last.BatteryPercent.Value.ToString("0", CultureInfo.InvariantCulture) + " %", power, tone);
            }
            else
            {
                _burnInCards[2].Update(Strings.T("burn.noBattery"), string.Empty, Theme.Muted);
            }

            List<double> clocks = _burnInSamples.Where(delegate (BurnInSample s) { return s.ClockMHz.HasValue; }).Select(delegate (BurnInSample s) { return s.ClockMHz.Value; }).ToList();
            if (clocks.Count > 0)
            {
                double current = clocks[clocks.Count - 1];
                // With two or more clock readings it shows the observed range in GHz; with one it
                // shows the nominal clock, if known.
                string detail = clocks.Count >= 2
                    ? Strings.F("burn.clockDetail", (clocks.Min() / 1000d).ToString("0.00", CultureInfo.InvariantCulture), (clocks.Max() / 1000d).ToString("0.00", CultureInfo.InvariantCulture))
                    : (_burnInNominalMHz > 0 ? Strings.F("burn.clockNominal", (_burnInNominalMHz / 1000d).ToString("0.00", CultureInfo.InvariantCulture)) : string.Empty);
                // Flags throttling with the accent colour when the current clock is below 80 % of
                // nominal. Example: a 3000 MHz nominal clock flags readings under 2400 MHz.
                Color tone = _burnInNominalMHz > 0 && current < _burnInNominalMHz * 0.8 ? Theme.Accent : Theme.Text;
                _burnInCards[3].Update((current / 1000d).ToString("0.00", CultureInfo.InvariantCulture) + " GHz", detail, tone);
            }
            else
            {
                _burnInCards[3].Update(Strings.T("burn.noClock"), _burnInNominalMHz > 0 ? Strings.F("burn.clockNominal", (_burnInNominalMHz / 1000d).ToString("0.00", CultureInfo.InvariantCulture)) : string.Empty, Theme.Muted);
            }

            // The live view shows the last interval's rate. The final view shows the worker's
            // average over the whole run.
            double currentHash = final ? (_burnIn != null ? _burnIn.AverageMBps : 0) : (last != null ? last.HashMBps : 0);
            _burnInCards[4].Update(Strings.Number(currentHash) + " MB/s", final ? Strings.F("burn.avgHash", Strings.Number(_burnIn != null ? _burnIn.AverageMBps : 0)) : Strings.F("burn.loadDetail", Strings.Plural(_burnIn != null ? _burnIn.Threads : 0, "inv.threads")), Theme.Text);
        }

        /// <summary>
        /// Builds both the live burn-in screen and its result screen. It stores the tiles and chart
        /// in fields so that ApplyBurnInSample can update them in place until the next Render.
        /// </summary>
        private void RenderBurnIn(bool final)
        {
            FlowLayoutPanel stack = NewStack();
            stack.Controls.Add(EyebrowWithDot(Strings.T(final ? "burn.done" : "run.eyebrow"), final ? Theme.Success : Theme.Accent));

            Label title = Theme.Title(Strings.T("burn.title"), 21f);
            title.Margin = new Padding(0, 0, 0, S(6));
            stack.Controls.Add(title);

            string mode = Strings.T(BurnInMode == "single" ? "burn.mode.single" : "burn.mode.all");
            string subtitle = final
                ? JoinParts(mode, SystemInfo.ComputerName, _burnInStartedAt, Str(_burnInResult != null ? _burnInResult.Get("CpuModel") : null))
                : mode + ". " + Strings.T("burn.note");
            Label subNote = Paragraph(subtitle, 9f, Theme.Muted, S(ContentWidth));
            subNote.Margin = new Padding(0, 0, 0, S(12));
            stack.Controls.Add(subNote);

            int line = Math.Max(1, S(1));
            int tileHeight = S(92);
            // Five tiles share the width left after six one-line gaps, and the last takes the
            // remainder. With 696 and a line of 1, each tile gets (696 − 6) / 5 = 138, and the
            // last gets 690 − 552 = 138.
            int tileWidth = (S(ContentWidth) - 6 * line) / 5;
            int lastWidth = S(ContentWidth) - 6 * line - 4 * tileWidth;
            Panel grid = new Panel
            {
                BackColor = Theme.Line,
                Size = new Size(S(ContentWidth), tileHeight + 2 * line),
                Margin = new Padding(0, 0, 0, S(12))
            };
            _burnInCards = new InfoCard[]
            {
                new InfoCard(Strings.T("burn.elapsed"), "0:00:00", string.Empty, Theme.Text),
                new InfoCard(Strings.T("burn.temp"), "–", string.Empty, Theme.Text),
                new InfoCard(Strings.T("burn.battery"), "–", string.Empty, Theme.Text),
                new InfoCard(Strings.T("burn.clock"), "–", string.Empty, Theme.Text),
                new InfoCard(Strings.T("burn.load"), "–", string.Empty, Theme.Text)
            };
            for (int i = 0; i < _burnInCards.Length; i++)
            {
                _burnInCards[i].Location = new Point(line + i * (tileWidth + line), line);
                _burnInCards[i].Size = new Size(i == 4 ? lastWidth : tileWidth, tileHeight);
                grid.Controls.Add(_burnInCards[i]);
            }
            stack.Controls.Add(grid);
            UpdateBurnInCards(final);

            // Adds up the heights placed above the chart so the chart fills the rest of the
            // content area, but never less than S(120).
            int used = S(24) + S(18) + S(4) + S(36) + S(6) + S(40) + S(12) + grid.Height + S(12) + S(16);
            int chartHeight = Math.Max(S(120), S(WindowHeight) - S(HeaderHeight) - S(FooterHeight) - used);
            // When samples carry battery values but no temperature, the chart gives up S(20) of
            // height for a note explaining the missing temperature line.
            bool sensorHint = _burnInSamples.Count > 0 && !_burnInSamples.Any(delegate (BurnInSample s) { return s.TemperatureC.HasValue; }) && _burnInSamples.Any(delegate (BurnInSample s) { return s.BatteryPercent.HasValue; });
            if (sensorHint)
            {
                chartHeight -= S(20);
            }

            _burnInChart = new LineChart { Size = new Size(S(ContentWidth), chartHeight), Margin = new Padding(0) };
            FillBurnInChart(_burnInChart);
            stack.Controls.Add(_burnInChart);

            if (sensorHint)
            {
                Label note = Paragraph(Strings.T("burn.chartNoTemp"), 8f, Theme.Muted, S(ContentWidth));
                note.Margin = new Padding(0, S(4), 0, 0);
                stack.Controls.Add(note);
            }
        }

        /// <summary>
        /// Re-renders everything in the new language. Choosing the current language does nothing.
        /// </summary>
        private void SwitchLanguage(string language)
        {
            if (Strings.Language == language)
            {
                return;
            }
            Strings.Language = language;
            // A stored download message is in the old language, so it is dropped and the data
            // summary is rebuilt in the new one.
            _dataStatusOverride = null;
            Render();
        }

        // ---------------------------------------------------------------- Runs

        private void RunTasks(string[] tasks)
        {
            // Runs the given tasks in order on one long-running task. A failure is logged and
            // shown, and the next task still runs. At the end, the UI either closes (quiet launch)
            // or shows a result screen.
            if (_busy)
            {
                return;
            }
            _busy = true;
            // Copies the array so that later changes by the caller do not affect the running
            // queue.
            List<string> queue = new List<string>(tasks);
            Task.Factory.StartNew(delegate
            {
                string lastKind = null;
                bool ok = true;
                foreach (string task in queue)
                {
                    lastKind = task;
                    try
                    {
                        if (task == "benchmark")
                        {
                            // BeginRun switches the screen to the running view before the runner
                            // starts. The runner then reports through Log and StepStarted, which
                            // marshal themselves onto the UI thread.
                            BeginRun("benchmark", BenchmarkRunner.StepKeys, BenchmarkRunner.StepSeconds(new BenchmarkOptions()));
                            BenchmarkRunner runner = new BenchmarkRunner(Log, StepStarted);
                            JsonObject result = runner.Run(new BenchmarkOptions());
                            string saved = BenchmarkRunner.Save(result, _outputDirectory);
                            Log(Strings.F("log.savedTo", saved));
                            _benchmarkResult = result;
                            _lastPath = saved;
                        }
                        else if (task == "inventory")
                        {
                            // Planned seconds for the inventory steps, totalling 13. They are
                            // matched to StepKeys by index and feed only the progress estimate.
                            BeginRun("inventory", InventoryCollector.StepKeys, new int[] { 1, 3, 2, 2, 1, 4 });
                            InventoryCollector collector = new InventoryCollector(Log, StepStarted);
                            JsonObject result = collector.Run();
                            string saved = InventoryCollector.Save(result, _outputDirectory);
                            Log(Strings.F("log.savedTo", saved));
                            _inventoryResult = result;
                            _lastPath = saved;
                        }
                    }
                    catch (Exception exception)
                    {
                        ok = false;
                        Log(Strings.F("error", exception.Message));
                        BeginInvoke((Action)delegate
                        {
                            MessageBox.Show(this, Strings.F("error", exception.Message), Strings.T("app.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        });
                    }
                }
                // Posted after all tasks, so it runs on the UI thread after any log lines and
                // error dialogs posted earlier.
                BeginInvoke((Action)delegate
                {
                    _timer.Stop();
                    _busy = false;
                    // A quiet launch with launch tasks closes the window when finished, whether or
                    // not the tasks succeeded.
                    if (_quiet && _autoTasks.Length > 0)
                    {
                        Close();
                        return;
                    }
                    // Any failure returns to home. Otherwise the kind of the last task decides
                    // which result screen is shown.
                    if (!ok)
                    {
                        _screen = Screen.Home;
                    }
                    else if (lastKind == "benchmark")
                    {
                        _screen = Screen.BenchmarkResult;
                    }
                    else
                    {
                        _screen = Screen.InventoryResult;
                    }
                    Render();
                });
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Resets the step plan, log and timer for a new run, renders the running screen and starts
        /// the progress timer.
        /// </summary>
        private void BeginRun(string kind, string[] stepKeys, int[] stepSeconds)
        {
            if (InvokeRequired)
            {
                // Uses Invoke, not BeginInvoke, so the worker waits until the screen is rebuilt.
                // Log and StepStarted calls posted afterwards then land on the new step rows and
                // log box.
                Invoke(new Action<string, string[], int[]>(BeginRun), kind, stepKeys, stepSeconds);
                return;
            }
            _runKind = kind;
            _stepKeys = stepKeys;
            _stepSeconds = stepSeconds;
            _activeStep = -1;
            _logLines.Clear();
            _stepTimer.Reset();
            _screen = Screen.Running;
            Render();
            _timer.Start();
        }

        /// <summary>
        /// Marks the step with this key as active and restarts its timer. Keys not in the current
        /// plan are ignored.
        /// </summary>
        private void StepStarted(string key)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(StepStarted), key);
                return;
            }
            int index = Array.IndexOf(_stepKeys, key);
            if (index < 0)
            {
                return;
            }
            _activeStep = index;
            _stepTimer.Restart();
            // Rows from an earlier render may already be disposed; those are skipped.
            for (int i = 0; i < _stepRows.Length; i++)
            {
                if (!_stepRows[i].IsDisposed)
                {
                    _stepRows[i].State = i < index ? StepState.Done : (i == index ? StepState.Active : StepState.Pending);
                }
            }
            UpdateProgress();
        }

        /// <summary>
        /// Adds a timestamped line both to the saved list and to the visible log box. When called
        /// off the UI thread, it re-posts itself there.
        /// </summary>
        private void Log(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), message);
                return;
            }
            // Example line: "14:05:09  message" (time in 24-hour format, two spaces, then the
            // message).
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
            _logLines.Add(line);
            if (_logBox != null && !_logBox.IsDisposed)
            {
                // A newline is inserted only between lines, so the box never starts with an empty
                // line.
                _logBox.AppendText((_logBox.TextLength > 0 ? Environment.NewLine : string.Empty) + line);
                ScrollLogToEnd();
            }
        }

        /// <summary>
        /// Asks before stopping. A yes ends the whole process with exit code 1, without saving
        /// anything.
        /// </summary>
        private void StopRun()
        {
            DialogResult answer = MessageBox.Show(this, Strings.T("run.stopConfirm"), Strings.T("app.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                // The background run has no cancellation; stopping ends the process.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Opens Explorer. On a result screen with an existing saved file, that file is selected;
        /// otherwise the output folder is opened.
        /// </summary>
        private void OpenResultsFolder()
        {
            try
            {
                // Creates the folder first so Explorer has somewhere to open even before anything
                // has been saved.
                Directory.CreateDirectory(_outputDirectory);
                if (!string.IsNullOrEmpty(_lastPath) && File.Exists(_lastPath) && (_screen == Screen.BenchmarkResult || _screen == Screen.InventoryResult || _screen == Screen.BurnInResult))
                {
                    // The path is quoted so that spaces in it survive as a single argument.
                    Process.Start("explorer.exe", "/select,\"" + _lastPath + "\"");
                }
                else
                {
                    Process.Start("explorer.exe", "\"" + _outputDirectory + "\"");
                }
            }
            catch (Exception exception)
            {
                // Any failure to create the folder or start Explorer is shown as a warning instead
                // of crashing the form.
                MessageBox.Show(this, Strings.F("error", exception.Message), Strings.T("app.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
