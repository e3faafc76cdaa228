/*
 * Runs a fixed sequence of measurements and assembles them into one JSON result. System
 * information comes first, then single-core hashing, multi-core hashing, a memory copy and a mixed
 * disk test. Each phase is announced through the step callback and followed by a temperature
 * checkpoint. GetTestDurations scales the per-phase seconds from the options' time budget, and
 * StepSeconds reuses the same scaling, so its figures match what Run executes. After the phases,
 * the samples are summarised, the four throughputs become weighted scores, and everything is
 * flattened into one object, which Save writes to disk before recording the file path in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PcCheck
{
    public sealed class BenchmarkRunner
    {
        /// <summary>
        /// Copied into each result under the ResultVersion key.
        /// </summary>
        public const string ResultVersion = "1.3.1";

        // Ordered phases of the benchmark.
        public static readonly string[] StepKeys = { "system", "single", "multi", "memory", "disk" };

        /// <summary>
        /// _log receives human-readable progress lines, and _step receives one key from StepKeys as
        /// each phase begins; neither is null after construction.
        /// </summary>
        private readonly Action<string> _log;
        private readonly Action<string> _step;

        public BenchmarkRunner(Action<string> log, Action<string> step)
        {
            // Null callbacks are replaced with no-op delegates so that Run can invoke them without
            // null checks.
            _log = log ?? delegate(string message) { };
            _step = step ?? delegate(string phase) { };
        }

        // Segment seconds in StepKeys order: system, single, multi, memory, disk.
        public static int[] StepSeconds(BenchmarkOptions options)
        {
            // Calls GetTestDurations with the same MaxSeconds as Run, so the figures track the
            // same budget. The system phase is a flat 2 seconds, and the disk entry is twice the
            // disk duration plus 5, giving {2, 7, 8, 5, 9} when the budget is not scaled down.
            int[] d = GetTestDurations(options.MaxSeconds);
            return new[] { 2, d[0], d[1], d[2], d[3] * 2 + 5 };
        }

        public JsonObject Run(BenchmarkOptions options)
        {
            // Times the whole run, including system information collection, for DurationSeconds.
            Stopwatch all = Stopwatch.StartNew();
            int[] durations = GetTestDurations(options.MaxSeconds);
            int single = durations[0];
            int multi = durations[1];
            int memory = durations[2];
            int disk = durations[3];

            // Each _step key follows StepKeys in sequence, and a checkpoint follows every phase,
            // so temperature samples are labelled from Baseline to After disk in run order.
            _step("system");
            _log("Collecting system information.");
            OsInfo os = SystemInfo.GetOs();
            CpuInfo cpu = SystemInfo.GetCpu();
            MemoryInfo ram = SystemInfo.GetMemory();
            JsonObject diskInfo = GetPrimaryDisk();
            TemperatureProbe probe = new TemperatureProbe();
            List<TemperatureSample> temperatures = new List<TemperatureSample>();
            // This sample is taken before any load, so it becomes StartC whenever the probe
            // delivers it.
            Checkpoint(probe, temperatures, "Baseline");

            _step("single");
            _log(string.Format(CultureInfo.InvariantCulture, "Single-core CPU test ({0} s).", single));
            // Each native test runs for its scaled duration and returns throughput plus the
            // seconds it actually took; both are reported under Metrics.
            PcPerf.ThroughputResult singleResult = PcPerf.NativeBenchmark.CpuHashSingle(single);
            Checkpoint(probe, temperatures, "After single-core");

            _step("multi");
            _log(string.Format(CultureInfo.InvariantCulture, "Multi-core CPU test ({0} s, {1} threads).", multi, options.CpuThreads));
            // The reported thread count comes from multiResult.Threads, not from
            // options.CpuThreads.
            PcPerf.ThroughputResult multiResult = PcPerf.NativeBenchmark.CpuHashMulti(multi, options.CpuThreads);
            Checkpoint(probe, temperatures, "After multi-core");

            _step("memory");
            _log(string.Format(CultureInfo.InvariantCulture, "Memory copy test ({0} s, {1} MB buffer).", memory, options.MemoryBufferMB));
            PcPerf.ThroughputResult memoryResult = PcPerf.NativeBenchmark.MemoryCopy(memory, options.MemoryBufferMB);
            Checkpoint(probe, temperatures, "After memory");

            _step("disk");
            _log(string.Format(CultureInfo.InvariantCulture, "Disk test ({0} MB temporary file on the system drive).", options.DiskFileMB));
            // Temp file lives on the system drive (%TEMP%), not beside the executable.
            string diskFile = Path.Combine(Path.GetTempPath(), "pcperf-" + Guid.NewGuid().ToString("N") + ".bin");
            // A GUID-based name under the temp directory keeps repeated runs from reusing the same
            // file.
            PcPerf.DiskResult diskResult = PcPerf.NativeBenchmark.DiskMixed(diskFile, options.DiskFileMB, disk);
            Checkpoint(probe, temperatures, "After disk");
            // The summary is built after the last checkpoint, so EndC reflects the post-disk
            // reading; the probe's unavailable reason is used only when no sample was collected.
            JsonObject temp = TemperatureSummary(temperatures, probe.UnavailableReason);
            // Disk contributes only its mixed throughput to the score, not the sequential or
            // random figures.
            JsonObject score = Score(singleResult.MBps, multiResult.MBps, memoryResult.MBps, diskResult.MixedMBps);
            all.Stop();

            // The temperature and disk fields are read out of temp and diskInfo by key, which
            // relies on both builders always adding the same keys. RamGB becomes 0 when total
            // memory is unknown.
            return new JsonObject()
                .Add("ResultVersion", ResultVersion)
                .Add("Timestamp", SystemInfo.Timestamp())
                .Add("ComputerName", SystemInfo.ComputerName)
                .Add("CompanyName", null)
                .Add("OsCaption", os.Caption)
                .Add("OsVersion", os.Version)
                .Add("OsInstallDate", os.InstallDate)
                .Add("CpuModel", cpu.Model)
                .Add("CpuCores", cpu.Cores)
                .Add("CpuLogicalProcessors", cpu.LogicalProcessors)
                .Add("CpuMaxGHz", cpu.MaxGHz)
                .Add("CpuTemperatureStartC", temp.Get("StartC"))
                .Add("CpuTemperaturePeakC", temp.Get("PeakC"))
                .Add("CpuTemperatureEndC", temp.Get("EndC"))
                .Add("CpuTemperatureAverageC", temp.Get("AverageC"))
                .Add("CpuTemperatureSampleCount", temp.Get("SampleCount"))
                .Add("CpuTemperaturePeakPhase", temp.Get("PeakPhase"))
                .Add("CpuTemperatureSource", temp.Get("Source"))
                .Add("CpuTemperatureSensor", temp.Get("SensorName"))
                .Add("CpuTemperatureCpuSpecific", temp.Get("CpuSpecific"))
                .Add("RamGB", ram.TotalGB.HasValue ? ram.TotalGB.Value : 0)
                .Add("RamType", ram.Type)
                .Add("RamSpeedMHz", ram.SpeedMHz)
                .Add("RamModules", ram.ModuleCount)
                .Add("DiskType", diskInfo.Get("Type"))
                .Add("DiskModel", diskInfo.Get("Model"))
                .Add("DiskBusType", diskInfo.Get("BusType"))
                .Add("DiskSizeGB", diskInfo.Get("SizeGB"))
                .Add("BenchmarkScore", score.Get("Overall"))
                .Add("ScoreDetails", score)
                .Add("Metrics", new JsonObject()
                    .Add("Cpu", new JsonObject()
                        .Add("SingleCoreHashMBps", Math.Round(singleResult.MBps, 2))
                        .Add("MultiCoreHashMBps", Math.Round(multiResult.MBps, 2))
                        .Add("MultiCoreThreads", multiResult.Threads)
                        .Add("SingleCoreSeconds", Math.Round(singleResult.Seconds, 2))
                        .Add("MultiCoreSeconds", Math.Round(multiResult.Seconds, 2)))
                    .Add("Temperature", temp)
                    .Add("Memory", new JsonObject()
                        .Add("CopyMBps", Math.Round(memoryResult.MBps, 2))
                        .Add("BufferMB", options.MemoryBufferMB)
                        .Add("Seconds", Math.Round(memoryResult.Seconds, 2)))
                    .Add("Disk", new JsonObject()
                        .Add("SequentialWriteMBps", Math.Round(diskResult.SeqWriteMBps, 2))
                        .Add("SequentialReadMBps", Math.Round(diskResult.SeqReadMBps, 2))
                        .Add("RandomWriteMBps", Math.Round(diskResult.RandomWriteMBps, 2))
                        .Add("RandomReadMBps", Math.Round(diskResult.RandomReadMBps, 2))
                        .Add("RandomWriteIOPS", Math.Round(diskResult.RandomWriteIOPS, 2))
                        .Add("RandomReadIOPS", Math.Round(diskResult.RandomReadIOPS, 2))
                        .Add("MixedMBps", Math.Round(diskResult.MixedMBps, 2))
                        .Add("FileMB", diskResult.FileMB)
                        .Add("RandomSecondsEach", diskResult.RandomSecondsEach)))
                .Add("DurationSeconds", Math.Round(all.Elapsed.TotalSeconds, 2))
                .Add("MaxSeconds", options.MaxSeconds)
                .Add("ToolName", "IT Soldedex PC Check")
                .Add("ToolVersion", SystemInfo.ToolVersion);
        }

        public static string Save(JsonObject result, string directory)
        {
            // The file name joins SafeComputerName's form of the computer name with a file
            // timestamp, so repeated runs on one machine get distinct names as long as the
            // timestamps differ.
            string timestamp = ResultStore.FileTimestamp();
            string file = SystemInfo.SafeComputerName((string)result.Get("ComputerName")) + "-" + timestamp + ".json";
            string path = ResultStore.Save(directory, file, result);
            // ResultJsonPath is added after ResultStore.Save has been called, so the in-memory
            // result carries the path it was saved to.
            result.Add("ResultJsonPath", path);
            return path;
        }

        private static int[] GetTestDurations(int maxSeconds)
        {
            // The budget is maxSeconds minus 22, floored at 11, and the scale is capped at 1
            // against 24 seconds, so durations never exceed 7/8/5/2. Example: maxSeconds 40 gives
            // budget 18, scale 0.75 and {5, 6, 4, 2}, where banker's rounding takes 1.5 to 2. Any
            // maxSeconds of 33 or less hits the floor with scale 0.458, giving {3, 4, 3, 1} after
            // the minimums.
            const int referenceSeconds = 24;
            int testBudgetSeconds = Math.Max(11, maxSeconds - 22);
            double scale = Math.Min(1.0, (double)testBudgetSeconds / referenceSeconds);
            // Entries are single, multi, memory and disk. The CPU and memory phases get at least 3
            // seconds, and disk gets at least 1.
            return new[]
            {
                Math.Max(3, (int)Math.Round(7.0 * scale, MidpointRounding.ToEven)),
                Math.Max(3, (int)Math.Round(8.0 * scale, MidpointRounding.ToEven)),
                Math.Max(3, (int)Math.Round(5.0 * scale, MidpointRounding.ToEven)),
                Math.Max(1, (int)Math.Round(2.0 * scale, MidpointRounding.ToEven))
            };
        }

        private static JsonObject Score(double singleMBps, double multiMBps, double memoryMBps, double diskMBps)
        {
            // Each sub-score is 1000 times the ratio of the measured throughput to its reference
            // and is not capped, so results faster than the reference exceed 1000. Example: 250,
            // 3000, 6000 and 350 MBps give 500, 1000, 500 and 500.
            int singleScore = (int)Math.Round(1000.0 * (singleMBps / 500.0), MidpointRounding.ToEven);
            int multiScore = (int)Math.Round(1000.0 * (multiMBps / 3000.0), MidpointRounding.ToEven);
            int memoryScore = (int)Math.Round(1000.0 * (memoryMBps / 12000.0), MidpointRounding.ToEven);
            int diskScore = (int)Math.Round(1000.0 * (diskMBps / 700.0), MidpointRounding.ToEven);
            // The weights sum to 1.0; for the example above, overall = 200 + 250 + 100 + 75 = 625.
            int overall = (int)Math.Round(singleScore * 0.40 + multiScore * 0.25 + memoryScore * 0.20 + diskScore * 0.15, MidpointRounding.ToEven);
            // Weights and reference values are repeated as literals in the output, so they must be
            // changed together with the constants above, or the reported formula will disagree
            // with the scores.
            return new JsonObject()
                .Add("Overall", overall)
                .Add("SubScores", new JsonObject()
                    .Add("SingleCore", singleScore)
                    .Add("MultiCore", multiScore)
                    .Add("Memory", memoryScore)
                    .Add("Disk", diskScore))
                .Add("Weights", new JsonObject()
                    .Add("SingleCore", 0.40)
                    .Add("MultiCore", 0.25)
                    .Add("Memory", 0.20)
                    .Add("Disk", 0.15))
                .Add("Reference", new JsonObject()
                    .Add("SingleCoreMBps", 500.0)
                    .Add("MultiCoreMBps", 3000.0)
                    .Add("MemoryCopyMBps", 12000.0)
                    .Add("DiskMixedMBps", 700.0))
                .Add("Formula", "Overall = weighted sub-scores. Single-core is weighted 40%, multi-core 25%, memory 20%, disk 15%.");
        }

        private static void Checkpoint(TemperatureProbe probe, List<TemperatureSample> samples, string phase)
        {
            // Probe exceptions are swallowed and null samples skipped, so a missing sensor only
            // lowers the sample count and never aborts the benchmark.
            try
            {
                TemperatureSample sample = probe.Sample();
                if (sample != null)
                {
                    // Phase and timestamp are stamped here rather than by the probe, in local time
                    // with millisecond precision.
                    sample.Phase = phase;
                    sample.Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    samples.Add(sample);
                }
            }
            catch (Exception)
            {
            }
        }

        private static JsonObject TemperatureSummary(List<TemperatureSample> samples, string unavailableReason)
        {
            // With no samples, every reading is null and Source carries the reason, trimmed, cut
            // to 255 characters and defaulting to Unavailable. UnavailableReason keeps the
            // untrimmed original, which may be null.
            if (samples.Count == 0)
            {
                string reason = string.IsNullOrWhiteSpace(unavailableReason) ? "Unavailable" : unavailableReason.Trim();
                if (reason.Length > 255)
                {
                    reason = reason.Substring(0, 255);
                }
                return new JsonObject()
                    .Add("Available", false)
                    .Add("StartC", null)
                    .Add("PeakC", null)
                    .Add("EndC", null)
                    .Add("AverageC", null)
                    .Add("SampleCount", 0)
                    .Add("PeakPhase", null)
                    .Add("Source", reason)
                    .Add("SensorName", null)
                    .Add("CpuSpecific", null)
                    .Add("UnavailableReason", unavailableReason)
                    .Add("Samples", new List<object>());
            }

            // OrderByDescending is a stable sort, so when several samples share the highest
            // reading, the earliest one is reported as the peak.
            TemperatureSample peak = samples.OrderByDescending(delegate(TemperatureSample s) { return s.Celsius; }).First();
            double average = samples.Average(delegate(TemperatureSample s) { return s.Celsius; });
            List<object> allSamples = samples.Select(delegate(TemperatureSample s)
            {
                return (object)new JsonObject()
                    .Add("Phase", s.Phase)
                    .Add("Timestamp", s.Timestamp)
                    .Add("Celsius", s.Celsius)
                    .Add("Source", s.Source)
                    .Add("SensorName", s.SensorName)
                    .Add("CpuSpecific", s.CpuSpecific);
            }).ToList();
            // StartC and EndC come from the first and last collected samples, while Source,
            // SensorName and CpuSpecific describe the peak sample.
            return new JsonObject()
                .Add("Available", true)
                .Add("StartC", samples[0].Celsius)
                .Add("PeakC", peak.Celsius)
                .Add("EndC", samples[samples.Count - 1].Celsius)
                .Add("AverageC", Math.Round(average, 1))
                .Add("SampleCount", samples.Count)
                .Add("PeakPhase", peak.Phase)
                .Add("Source", peak.Source)
                .Add("SensorName", peak.SensorName)
                .Add("CpuSpecific", peak.CpuSpecific)
                .Add("UnavailableReason", null)
                .Add("Samples", allSamples);
        }

        private static JsonObject GetPrimaryDisk()
        {
            // The system disk comes from SystemInfo; if that call throws or returns null, the
            // first Win32_DiskDrive and its Index are used instead.
            ManagementBaseObject diskDrive = null;
            long? diskNumber;
            try
            {
                diskDrive = SystemInfo.GetSystemDiskDrive(out diskNumber);
            }
            catch (Exception)
            {
                diskNumber = null;
            }
            if (diskDrive == null)
            {
                diskDrive = Wmi.First("SELECT * FROM Win32_DiskDrive");
                diskNumber = Wmi.Integer(diskDrive, "Index");
            }
            StorageDisk physical = null;
            StorageDisk media = null;
            // physical is matched on the storage disk number; media is matched on DeviceId against
            // the disk number's invariant string.
            if (diskNumber.HasValue)
            {
                physical = SystemInfo.GetStorageDisks().FirstOrDefault(delegate(StorageDisk d)
                {
                    return d.Number.HasValue && d.Number.Value == diskNumber.Value;
                });
            }
            List<StorageDisk> physicalDisks = SystemInfo.GetPhysicalDisks();
            if (diskNumber.HasValue)
            {
                media = physicalDisks.FirstOrDefault(delegate(StorageDisk d)
                {
                    return d.DeviceId == diskNumber.Value.ToString(CultureInfo.InvariantCulture);
                });
            }
            string driveSerial = Wmi.Text(diskDrive, "SerialNumber");
            // If DeviceId matching fails, each candidate serial is trimmed and compared exactly
            // and case-sensitively with the drive's serial.
            if (media == null && !string.IsNullOrEmpty(driveSerial))
            {
                media = physicalDisks.FirstOrDefault(delegate(StorageDisk d)
                {
                    return (d.SerialNumber ?? string.Empty).Trim() == driveSerial;
                });
            }
            // Candidates are passed to Wmi.FirstText in the order physical, media, then the WMI
            // drive's Model or InterfaceType.
            string model = Wmi.FirstText(physical == null ? null : physical.FriendlyName,
                media == null ? null : media.FriendlyName,
                Wmi.Text(diskDrive, "Model"));
            string bus = Wmi.FirstText(physical == null ? null : physical.BusType,
                media == null ? null : media.BusType,
                Wmi.Text(diskDrive, "InterfaceType"));
            string mediaType = media != null && media.MediaType != null ? media.MediaType : string.Empty;
            string combined = (model ?? string.Empty) + " " + (bus ?? string.Empty) + " " + mediaType;
            string type = "Unknown";
            // Checks run in priority order, so NVMe anywhere in the bus or combined text wins even
            // if the media type says SSD. SSD and HDD match anywhere in the media type but only as
            // whole words in the combined text. RAID is tested only on the bus, and anything else
            // stays Unknown.
            if (Regex.IsMatch(bus ?? string.Empty, "NVMe", RegexOptions.IgnoreCase) || Regex.IsMatch(combined, "NVMe", RegexOptions.IgnoreCase))
            {
                type = "NVMe";
            }
            else if (Regex.IsMatch(mediaType, "SSD", RegexOptions.IgnoreCase) || Regex.IsMatch(combined, "\\bSSD\\b", RegexOptions.IgnoreCase))
            {
                type = "SSD";
            }
            else if (Regex.IsMatch(mediaType, "HDD", RegexOptions.IgnoreCase) || Regex.IsMatch(combined, "\\bHDD\\b|Hard Disk", RegexOptions.IgnoreCase))
            {
                type = "HDD";
            }
            else if (Regex.IsMatch(bus ?? string.Empty, "RAID", RegexOptions.IgnoreCase))
            {
                type = "RAID/Unknown";
            }

            // Size takes the first positive value from physical, then media, then the WMI Size
            // property; if none is positive, SizeGB is null.
            double? sizeBytes = null;
            if (physical != null && physical.SizeBytes.HasValue && physical.SizeBytes.Value > 0)
            {
                sizeBytes = physical.SizeBytes.Value;
            }
            else if (media != null && media.SizeBytes.HasValue && media.SizeBytes.Value > 0)
            {
                sizeBytes = media.SizeBytes.Value;
            }
            else
            {
                double? wmiSize = Wmi.Number(diskDrive, "Size");
                if (wmiSize.HasValue && wmiSize.Value > 0)
                {
                    sizeBytes = wmiSize.Value;
                }
            }
            // Bytes are divided by 2^30 and rounded to two places, so 512110190592 bytes gives
            // 476.94. Number is the resolved disk number or null.
            return new JsonObject()
                .Add("Type", type)
                .Add("Model", model ?? "Unknown")
                .Add("BusType", bus ?? "Unknown")
                .Add("SizeGB", sizeBytes.HasValue ? (object)Math.Round(sizeBytes.Value / 1073741824.0, 2) : null)
                .Add("Number", diskNumber);
        }
    }
}
