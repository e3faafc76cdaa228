/*
 * Loads, validates, updates and queries the verification profile, a JSON document of global score
 * percentiles and per-CPU, memory and disk baselines. Parse turns the JSON into typed lists.
 * Embedded reads the copy compiled into the assembly, and Current picks between it and on-disk
 * copies by comparing generated_at ordinally. DownloadUpdate fetches, validates and writes a newer
 * file, then calls Reload so Current is recomputed on its next access. Each lookup tries
 * normalized text first and then a coarser key or type-level entry, and PercentBelow turns a score
 * into a percentile rank by interpolation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PcCheck {
    // The verification data: the global sample's percentiles and, per CPU model,
    // the sample count and score statistics, plus memory/disk baselines by
    // technology generation and disk model.
    public sealed class CpuBaseline {
        public string Model;
        /// <summary>
        /// Family key as CatalogKey produces it; FindCpu compares it with ordinal equality when no
        /// model text matches.
        /// </summary>
        public string Key;
        /// <summary>
        /// When several CPUs share a key, FindCpu picks the entry with the most samples.
        /// </summary>
        public int Samples;
        /// <summary>
        /// The three score statistics are 0 when the cpu entry has no score object.
        /// </summary>
        public int ScoreAvg;
        public int ScoreMin;
        public int ScoreMax;
        /// <summary>
        /// Optional scores are null when the JSON field is absent or not convertible, and otherwise
        /// rounded to the nearest int.
        /// </summary>
        public int? Single;
        public int? Multi;
        public int? Memory;
        public int? Disk;
    }

    /// <summary>
    /// An entry with a null SpeedMhz is the type-wide entry that FindMemory falls back to.
    /// </summary>
    public sealed class MemoryBaseline {
        public string Type;
        public int? SpeedMhz;
        public int Samples;
        public int? Score;
        public string Label {
            // Type "DDR4" with SpeedMhz 3200 gives "DDR4 3200 MHz"; without a speed the label is
            // just the type.
            get { return SpeedMhz.HasValue ? Type + " " + SpeedMhz.Value.ToString(CultureInfo.InvariantCulture) + " MHz" : Type; }
        }
    }

    /// <summary>
    /// Serves both type-level entries from "disks", whose Model stays null, and model-level entries
    /// from "disk_models".
    /// </summary>
    public sealed class DiskBaseline {
        public string Type;
        public string Model;
        public int Samples;
        public int? Score;
        public string Label {
            get { return string.IsNullOrEmpty(Model) ? Type : Type + " " + Model; }
        }
    }

    // The profile is data, not code we run: baselines.json ships beside the exe,
    // can be replaced from our web server without rebuilding, and we validate it
    // before trusting it (it must not carry the fields we never publish).
    public sealed class Baselines {
        public const string FileName = "baselines.json";

        /// <summary>
        /// Compared with string.CompareOrdinal to decide which profile is newer, so the result is
        /// chronological only when the text sorts lexically in time order; null counts as the empty
        /// string and so loses.
        /// </summary>
        public string GeneratedAt;
        public int Runs;
        public int MinSamples;
        public readonly List<CpuBaseline> Cpus = new List<CpuBaseline>();
        /// <summary>
        /// Percentile rank mapped to score, kept sorted by rank so PercentBelow can walk the points
        /// in ascending order.
        /// </summary>
        public readonly SortedDictionary<int, int> Percentiles = new SortedDictionary<int, int>();
        public readonly List<MemoryBaseline> Memory = new List<MemoryBaseline>();
        public readonly List<DiskBaseline> Disks = new List<DiskBaseline>();
        public readonly List<DiskBaseline> DiskModels = new List<DiskBaseline>();
        public string Source; // "embedded" | "file"

        /// <summary>
        /// Each cache has its own loaded flag, so an absent or failed load is remembered as null
        /// and not retried.
        /// </summary>
        private static Baselines _embedded;
        private static bool _embeddedLoaded;
        private static Baselines _current;
        private static bool _currentLoaded;

        public static Baselines Embedded {
            get {
                if (!_embeddedLoaded) {
                    // Set before the attempt, so a missing resource or a parse error leaves
                    // _embedded null for the rest of the process.
                    _embeddedLoaded = true;
                    try {
                        Assembly asm = Assembly.GetExecutingAssembly();
                        // The stream is null when no resource has this name, and Embedded then
                        // stays null.
                        using (Stream s = asm.GetManifestResourceStream("PcCheck.baselines.json")) {
                            if (s != null) {
                                using (StreamReader r = new StreamReader(s)) {
                                    _embedded = Parse(r.ReadToEnd());
                                    _embedded.Source = "embedded";
                                }
                            }
                        }
                    } catch (Exception) { _embedded = null; }
                }
                return _embedded;
            }
        }

        // The newest profile available: a server file (when present, valid and
        // newer) wins, the embedded one is the fallback.
        public static Baselines Current {
            get {
                if (!_currentLoaded) {
                    _currentLoaded = true;
                    Baselines fromFile = null;
                    // Among valid files the greatest GeneratedAt wins; on a tie the earlier path
                    // is kept because only a strictly greater value replaces it.
                    foreach (string path in CandidateFilePaths()) {
                        Baselines loaded = TryLoadFile(path);
                        if (loaded != null && (fromFile == null || string.CompareOrdinal(loaded.GeneratedAt ?? string.Empty, fromFile.GeneratedAt ?? string.Empty) > 0)) fromFile = loaded;
                    }
                    Baselines embedded = Embedded;
                    // The file must be strictly newer than the embedded profile, so equal
                    // timestamps keep the embedded copy; Current is null when neither exists.
                    if (fromFile != null && (embedded == null || string.CompareOrdinal(fromFile.GeneratedAt ?? string.Empty, embedded.GeneratedAt ?? string.Empty) > 0)) {
                        _current = fromFile;
                    } else {
                        _current = embedded;
                    }
                }
                return _current;
            }
        }

        // Where app baselines live: beside the executable works from any folder or
        // USB stick; the local application data folder is the fallback when that
        // folder is not writable.
        public static string[] CandidateFilePaths() {
            // The order matters twice: it breaks ties when Current reads files, and DownloadUpdate
            // writes to the first path that accepts the file.
            return new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName),
                Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalraRix"), "PCCheck"), FileName)
            };
        }

        /// <summary>
        /// Clears only the Current cache; Embedded is never reloaded, and the next Current access
        /// rescans the candidate files.
        /// </summary>
        public static void Reload() {
            _currentLoaded = false;
            _current = null;
        }

        public static Baselines TryLoadFile(string path) {
            try {
                // Any failure, whether missing, unreadable, carrying a forbidden field, incomplete
                // or of the wrong schema, yields null, so a bad file is skipped instead of
                // breaking Current.
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                Validate(json);
                Baselines b = Parse(json);
                b.Source = "file";
                return b;
            } catch (Exception) { return null; }
        }

        // The environment variable PCCHECK_UPDATE_URL, when set, is the one URL tried.
        public static string[] UpdateUrls {
            get {
                string setting = Environment.GetEnvironmentVariable("PCCHECK_UPDATE_URL");
                // When the variable is unset, the two built-in addresses are tried in this order
                // by DownloadUpdate.
                return string.IsNullOrEmpty(setting) ? new[] { "https://updates.example/pc-check/baselines.json", "https://updates-mirror.example/pc-check/baselines.json" } : new[] { setting };
            }
        }

        public static void Validate(string json) {
            // Lowercasing makes the check case-insensitive, and matching the opening quote rejects
            // any JSON string that begins with one of these words.
            string lower = json.ToLowerInvariant();
            // Only fields that must never leave the computer are structurally
            // rejected. Reputable manufacturers (PNY, Kingston, MSI…) may use their
            // own name for a benchmarked model; that is normal and must not disable
            // the whole verification profile.
            foreach (string forbidden in new[] { "\"computer_name", "\"company", "\"external_ip", "\"raw_json" })
                if (lower.Contains(forbidden)) throw new FormatException("The file contains a field that must not be published.");
            // Parse throws FormatException for a non-object root or a schema other than 1; beyond
            // that, at least one CPU, one percentile and a GeneratedAt are required.
            Baselines b = Parse(json);
            if (b.Cpus.Count == 0 || b.Percentiles.Count == 0 || string.IsNullOrEmpty(b.GeneratedAt)) throw new FormatException("The file is incomplete.");
        }

        public static Baselines DownloadUpdate() {
            // Sets TLS 1.2 on the process-wide ServicePointManager before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string json = null;
            Exception lastError = null;
            // Sources are tried in order and the first that answers ends the loop; only the most
            // recent failure is kept for rethrowing.
            foreach (string url in UpdateUrls) {
                try {
                    using (WebClient web = new WebClient()) {
                        web.Headers[HttpRequestHeader.UserAgent] = SystemInfo.ToolName + "/" + SystemInfo.ToolVersion;
                        web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                        web.Encoding = Encoding.UTF8;
                        // A tick-count query parameter makes each request URL unique, which
                        // together with no-cache keeps intermediate caches from serving an older
                        // profile.
                        json = web.DownloadString(url + "?v=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                } catch (Exception ex) { lastError = ex; }
            }
            // When every source failed, the last exception is rethrown.
            if (json == null) throw lastError ?? new InvalidOperationException("No download source answered.");
            Validate(json);
            Baselines incoming = Parse(json);
            incoming.Source = "file";
            Baselines current = Current;
            // Returns null and writes nothing when the download is not strictly newer than the
            // active profile; Validate has already required a non-empty GeneratedAt.
            if (current != null && string.CompareOrdinal(incoming.GeneratedAt, current.GeneratedAt ?? string.Empty) <= 0) return null;
            Exception writeError = null;
            // Writes to the first candidate path that succeeds; the old file is deleted only after
            // the new content is fully written to the .tmp file.
            foreach (string path in CandidateFilePaths()) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(path + ".tmp", json, new UTF8Encoding(false));
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(path + ".tmp", path);
                    // Clears an error left by an earlier path, so success at the fallback location
                    // is not reported as a failure.
                    writeError = null;
                    break;
                } catch (Exception ex) { writeError = ex; }
            }
            if (writeError != null) throw writeError;
            // Drops the cached Current so the next access reads the file just written.
            Reload();
            return incoming;
        }

        public static Baselines Parse(string json) {
            JsonObject root = JsonReader.Parse(json) as JsonObject;
            // Num returns 0 for a missing schema, so an absent version is rejected just like a
            // wrong one.
            if (root == null || Num(root.Get("schema")) != 1) throw new FormatException("Unsupported baselines schema.");
            Baselines b = new Baselines();
            b.GeneratedAt = Text(root.Get("generated_at"));
            // Numeric fields become 0 when missing or unconvertible, and the int cast truncates
            // toward zero.
            b.Runs = (int)Num(root.Get("runs"));
            b.MinSamples = (int)Num(root.Get("min_samples"));
            JsonObject score = root.Get("score") as JsonObject;
            JsonObject pct = score?.Get("percentiles") as JsonObject;
            if (pct != null)
                foreach (KeyValuePair<string, object> kv in pct) {
                    int p;
                    // Only keys shaped like "p50" become entries, so "p50": 812 maps rank 50 to
                    // score 812; other keys are ignored, and a repeated rank keeps the last value.
                    if (kv.Key.StartsWith("p") && int.TryParse(kv.Key.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out p))
                        b.Percentiles[p] = (int)Num(kv.Value);
                }
            // List skips non-object elements and yields nothing when the key is absent or not an
            // array, so every section may be missing.
            foreach (JsonObject cpu in List(root.Get("cpus"))) {
                JsonObject sc = cpu.Get("score") as JsonObject;
                b.Cpus.Add(new CpuBaseline {
                    Model = Text(cpu.Get("model")), Key = Text(cpu.Get("key")), Samples = (int)Num(cpu.Get("samples")),
                    ScoreAvg = sc != null ? (int)Num(sc.Get("avg")) : 0, ScoreMin = sc != null ? (int)Num(sc.Get("min")) : 0, ScoreMax = sc != null ? (int)Num(sc.Get("max")) : 0,
                    Single = Int(cpu.Get("single")), Multi = Int(cpu.Get("multi")), Memory = Int(cpu.Get("memory")), Disk = Int(cpu.Get("disk"))
                });
            }
            foreach (JsonObject m in List(root.Get("memory"))) {
                b.Memory.Add(new MemoryBaseline { Type = Text(m.Get("type")), SpeedMhz = Int(m.Get("speed_mhz")), Samples = (int)Num(m.Get("samples")), Score = Int(m.Get("score")) });
            }
            foreach (JsonObject d in List(root.Get("disks"))) {
                // Type-level disk entries carry no model, so their Label is just the type.
                b.Disks.Add(new DiskBaseline { Type = Text(d.Get("type")), Samples = (int)Num(d.Get("samples")), Score = Int(d.Get("score")) });
            }
            foreach (JsonObject d in List(root.Get("disk_models"))) {
                b.DiskModels.Add(new DiskBaseline { Type = Text(d.Get("type")), Model = Text(d.Get("model")), Samples = (int)Num(d.Get("samples")), Score = Int(d.Get("score")) });
            }
            return b;
        }

        public CpuBaseline FindCpu(string model) {
            if (string.IsNullOrWhiteSpace(model)) return null;
            // Whitespace is collapsed on both sides and the comparison ignores case, so spacing or
            // case differences in the reported name still match exactly.
            string normalized = Wmi.CollapseWhitespace(model);
            // Exact text first: the newest generations are sampled under their own
            // names, and collapsing e.g. every "Core Ultra 7" to its latest member
            // would flatter every older chip in the same tier.
            CpuBaseline exact = Cpus.FirstOrDefault(c => string.Equals(Wmi.CollapseWhitespace(c.Model), normalized, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            string key = CatalogKey(model);
            if (key == null) return null;
            // Falls back to CPUs sharing the catalog key and prefers the one with the most
            // samples; it returns null when the model yields no key or no entry shares it.
            return Cpus.Where(c => c.Key == key).OrderByDescending(c => c.Samples).FirstOrDefault();
        }

        public MemoryBaseline FindMemory(string ramType, string ramSpeedMhz) {
            // Without a type there is no lookup, even if a speed is given.
            if (string.IsNullOrWhiteSpace(ramType)) return null;
            int speed;
            // Compare speeds numerically; without an exact match fall back to the
            // average for the memory type.
            if (!string.IsNullOrWhiteSpace(ramSpeedMhz) && int.TryParse(ramSpeedMhz.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out speed)) {
                // Entries with a null SpeedMhz never equal a parsed speed, so only speed-specific
                // entries can match here.
                MemoryBaseline exact = Memory.FirstOrDefault(m => m.SpeedMhz == speed && string.Equals(m.Type, ramType, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }
            // Only speedless entries qualify, so a 3200 MHz request with no 3200 entry gets the
            // type-wide entry rather than another speed's entry.
            return Memory.FirstOrDefault(m => m.SpeedMhz == null && string.Equals(m.Type, ramType, StringComparison.OrdinalIgnoreCase));
        }

        public DiskBaseline FindDisk(string diskType, string diskModel) {
            if (string.IsNullOrWhiteSpace(diskType)) return null;
            if (!string.IsNullOrWhiteSpace(diskModel)) {
                string normalized = Wmi.CollapseWhitespace(diskModel);
                // A model match must also have the same type.
                DiskBaseline byModel = DiskModels.FirstOrDefault(d => string.Equals(d.Type, diskType, StringComparison.OrdinalIgnoreCase) && string.Equals(Wmi.CollapseWhitespace(d.Model), normalized, StringComparison.OrdinalIgnoreCase));
                if (byModel != null) return byModel;
            }
            // Returns the first type-level entry of that type, which also serves when no model is
            // given.
            return Disks.FirstOrDefault(d => string.Equals(d.Type, diskType, StringComparison.OrdinalIgnoreCase));
        }

        // Share of measured computers scoring at or below this score, by linear
        // interpolation between the published percentiles.
        public double? PercentBelow(double score) {
            // Null when the profile has no percentiles, so callers can tell that no rank exists.
            if (Percentiles.Count == 0) return null;
            KeyValuePair<int, int>[] pts = Percentiles.ToArray();
            // Scores outside the published range clamp to the lowest or highest rank.
            if (score <= pts[0].Value) return pts[0].Key;
            if (score >= pts[pts.Length - 1].Value) return pts[pts.Length - 1].Key;
            for (int i = 1; i < pts.Length; i++) {
                if (score <= pts[i].Value) {
                    double lo = pts[i - 1].Value, hi = pts[i].Value;
                    // With p50=800 and p75=1000, a score of 900 gives frac 0.5 and returns 50 + 25
                    // × 0.5 = 62.5.
                    double frac = hi > lo ? (score - lo) / (hi - lo) : 1;
                    return pts[i - 1].Key + (pts[i].Key - pts[i - 1].Key) * frac;
                }
            }
            return pts[pts.Length - 1].Key;
        }

        // Stable family keys so score formatting cannot create a different slot per
        // model string. Ultra and Xeon are deliberately not merged.
        public static string CatalogKey(string cpuModel) {
            // Lowercases, strips trademark marks in symbol and (r)/(tm) form, then collapses
            // whitespace, so "Intel(R) Core(TM) i7-8550U CPU" becomes "intel core i7-8550u cpu".
            string value = (cpuModel ?? string.Empty).ToLowerInvariant().Replace("®", "").Replace("™", "").Replace("(r)", "").Replace("(tm)", "");
            value = Regex.Replace(value, @"\s+", " ");
            // Patterns are tried in order and the first match decides; "core ultra 7 processor
            // 155h" gives "intel core ultra 7 155h".
            Match m = Regex.Match(value, @"\bcore\s+ultra\s+([3579])\s+(?:processor\s+)?([0-9]{3}[a-z]*(?:\s+plus)?)");
            if (m.Success) return "intel core ultra " + m.Groups[1].Value + " " + m.Groups[2].Value.Trim();
            // Intel write the same generation with or without the "Ultra"
            // marketing prefix: plain "Core 3 100U", branded "Core Ultra 5 125H".
            m = Regex.Match(value, @"\bcore\s+([3579])\s+(?:processor\s+)?([0-9]{3}[a-z]+)");
            if (m.Success) return "intel core " + m.Groups[1].Value + " " + m.Groups[2].Value;
            // The separator is optional, so "core i7-8550u" and "core i7 8550u" both give "intel
            // core i7-8550u".
            m = Regex.Match(value, @"\bcore\s+(i[3579])[-\s]?([0-9]{3,5}[a-z0-9]*)");
            if (m.Success) return "intel core " + m.Groups[1].Value + "-" + m.Groups[2].Value;
            m = Regex.Match(value, @"\bryzen\s+ai\s+([579])\s+([0-9]{3}[a-z]*)");
            if (m.Success) return "amd ryzen ai " + m.Groups[1].Value + " " + m.Groups[2].Value;
            // PRO stays in the key: "ryzen 7 pro 5850u" gives "amd ryzen 7 pro 5850u", while
            // "ryzen 7 5800x" gives "amd ryzen 7 5800x".
            m = Regex.Match(value, @"\bryzen\s+([3579])\s+(pro\s+)?([0-9]{4}[a-z]*)");
            if (m.Success) return "amd ryzen " + m.Groups[1].Value + " " + m.Groups[2].Value + m.Groups[3].Value;
            // The lazy .*? lets any text sit between the family name and the model number.
            m = Regex.Match(value, @"\bpentium\b.*?\b(n[0-9]{4})\b");
            if (m.Success) return "intel pentium " + m.Groups[1].Value;
            m = Regex.Match(value, @"\bxeon\b.*?\bsilver\s+([0-9]{4}[a-z]*)\b");
            if (m.Success) return "intel xeon silver " + m.Groups[1].Value;
            m = Regex.Match(value, @"\bxeon\b.*?\b(w[0-9]{4})\b");
            if (m.Success) return "intel xeon " + m.Groups[1].Value;
            // Accepts "e-2236" with or without a preceding "e ", so "xeon e e-2236" gives "intel
            // xeon e-2236".
            m = Regex.Match(value, @"\bxeon\b.*?\b(?:e\s+)?(e-[0-9]{4}[a-z]*)\b");
            if (m.Success) return "intel xeon " + m.Groups[1].Value;
            // Unrecognized families return null, which leaves FindCpu without a key fallback.
            return null;
        }

        private static IEnumerable<JsonObject> List(object value) { List<object> l = value as List<object>; if (l != null) foreach (object o in l) { JsonObject j = o as JsonObject; if (j != null) yield return j; } }
        private static string Text(object value) { return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Missing or unconvertible values become 0, so required fields never throw here.
        /// </summary>
        private static double Num(object value) { if (value == null) return 0; try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; } }
        /// <summary>
        /// Rounds rather than truncates, so 4.6 becomes 5; missing or unconvertible values become
        /// null, so optional scores stay absent.
        /// </summary>
        private static int? Int(object value) { if (value == null) return null; try { return (int)Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture)); } catch (Exception) { return null; } }
    }
}
