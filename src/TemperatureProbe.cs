/*
 * Reads a CPU temperature through WMI. It prefers CPU sensors from two hardware-monitor WMI
 * providers and falls back to ACPI thermal zones, then to thermal-zone performance counters. The
 * first Sample call probes these sources in order and remembers the kind that answered, and later
 * calls query only that source without probing again. When the first probe finds nothing,
 * UnavailableReason is set and later calls return null. Within a source the most specific CPU
 * label wins, and the hottest reading in that tier is returned; BenchmarkOptions alongside holds
 * default limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PcCheck {
    public sealed class BenchmarkOptions {
        public int MaxSeconds = 55;
        /// <summary>
        /// The logical processor count, capped at 64 threads.
        /// </summary>
        public int CpuThreads = Math.Min(64, Environment.ProcessorCount);
        public int MemoryBufferMB = 128;
        public int DiskFileMB = 128;
    }

    // A temperature is only meaningful with where it came from. Readings that are
    // not CPU-specific are less certain and must be labelled as such.
    public sealed class TemperatureSample {
        public double Celsius;
        public string Source;
        public string SensorName;
        public bool CpuSpecific;
        /// <summary>
        /// Lower is more specific: 0 for package-level labels, 1 for a generic CPU label, 2 for
        /// other CPU sensors; ACPI readings leave it at 0.
        /// </summary>
        public int Priority;
        public string Phase;
        public string Timestamp;
    }

    public sealed class TemperatureProbe {
        /// <summary>
        /// _checked records that the first probe ran, and _kind, _namespace and _source then pin
        /// later Sample calls to the source that answered.
        /// </summary>
        private bool _checked;
        private string _kind, _namespace, _source;
        public string UnavailableReason;

        // Highest CPU-specific reading wins. ACPI thermal-zone readings are a
        // last resort, not a stand-in for the processor.
        public TemperatureSample Sample() {
            if (!_checked) {
                string[][] providers = new string[][] {
                    new string[] { "root\\LibreHardwareMonitor", "LibreHardwareMonitor WMI" },
                    new string[] { "root\\OpenHardwareMonitor", "OpenHardwareMonitor WMI" },
                };
                foreach (string[] p in providers) {
                    TemperatureSample sample = HardwareMonitor(p[0], p[1]);
                    // The first provider with a usable CPU sensor wins, so the second provider is
                    // queried only when the first yields nothing.
                    if (sample != null) { _kind = "HardwareMonitor"; _namespace = p[0]; _source = p[1]; _checked = true; return sample; }
                }
                TemperatureSample acpi = Acpi();
                // Marked even on failure, so the full probe runs only once; later calls with no
                // kind return null without retrying.
                _checked = true;
                if (acpi != null) { _kind = "Acpi"; return acpi; }
                UnavailableReason = "No supported CPU temperature sensor was found. Run LibreHardwareMonitor or OpenHardwareMonitor for CPU package readings.";
                return null;
            }
            // Repeat calls query only the remembered source, and if it stops answering the result
            // is null rather than a fallback.
            if (_kind == "HardwareMonitor") return HardwareMonitor(_namespace, _source);
            if (_kind == "Acpi") return Acpi();
            return null;
        }

        private static TemperatureSample HardwareMonitor(string scopePath, string source) {
            List<TemperatureSample> candidates = new List<TemperatureSample>();
            foreach (ManagementBaseObject o in Wmi.Query(scopePath, "SELECT * FROM Sensor WHERE SensorType = 'Temperature'")) {
                double? v = Wmi.Number(o, "Value");
                // Missing, non-positive and above-150 values are dropped as implausible.
                if (v == null || v.Value <= 0 || v.Value > 150) continue;
                string name = Wmi.Text(o, "Name") ?? string.Empty;
                // Identifier and Parent are joined, so a CPU hardware path in either one ties the
                // sensor to the processor.
                string path = (Wmi.Text(o, "Identifier") ?? string.Empty) + " " + (Wmi.Text(o, "Parent") ?? string.Empty);
                bool cpuPath = Regex.IsMatch(path, @"/(intelcpu|amdcpu)/", RegexOptions.IgnoreCase);
                bool cpuName = Regex.IsMatch(name, @"\bCPU\b|Package|Core Max|Tctl|Tdie", RegexOptions.IgnoreCase);
                if (!cpuPath && !cpuName) continue;
                int priority = 2; // explicit HardwareMonitor CPU sensor (e.g. CPU Core)
                // "CPU Package" or "Tctl/Tdie" gets 0, "CPU Core #1" gets 1 through \bCPU\b, and
                // "Core #1" kept only by its CPU path stays at 2.
                if (Regex.IsMatch(name, @"CPU Package|Core Max|Tctl.*Tdie|Tctl|Tdie", RegexOptions.IgnoreCase)) priority = 0;
                else if (Regex.IsMatch(name, @"\bCPU\b|Package", RegexOptions.IgnoreCase)) priority = 1;
                candidates.Add(new TemperatureSample { Celsius = Math.Round(v.Value, 1), Source = source, SensorName = name.Length > 0 ? name : "CPU temperature sensor", CpuSpecific = true, Priority = priority });
            }
            return PickBest(candidates);
        }

        private static TemperatureSample PickBest(List<TemperatureSample> candidates) {
            if (candidates.Count == 0) return null;
            // Prefer the most specific CPU label first; compare within that tier.
            int bestPriority = candidates.Min(c => c.Priority);
            // A tier-0 reading of 71.0 beats a tier-1 reading of 85.0, because tier is compared
            // before temperature.
            return candidates.Where(c => c.Priority == bestPriority).OrderByDescending(c => c.Celsius).First();
        }

        private static TemperatureSample Acpi() {
            List<TemperatureSample> candidates = new List<TemperatureSample>();
            foreach (ManagementBaseObject o in Wmi.Query("root\\wmi", "SELECT * FROM MSAcpi_ThermalZoneTemperature")) {
                double? raw = Wmi.Number(o, "CurrentTemperature");
                if (raw == null) continue;
                // CurrentTemperature is in tenths of kelvin, so a raw 3232 is 323.2 K, about 50
                // °C.
                double celsius = raw.Value / 10.0 - 273.15;
                if (celsius <= 0 || celsius > 150) continue;
                candidates.Add(new TemperatureSample { Celsius = Math.Round(celsius, 1), Source = "Windows ACPI thermal zone", SensorName = Wmi.Text(o, "InstanceName") ?? string.Empty, CpuSpecific = false });
            }
            // The counter fallback runs only when ACPI gave no plausible reading.
            if (candidates.Count == 0) {
                // Thermal-zone performance counters are the fallback when WMI/ACPI is empty.
                try {
                    // Any counter failure is swallowed, which leaves the list empty so the method
                    // returns null.
                    if (PerformanceCounterCategory.Exists("Thermal Zone Information")) {
                        foreach (string inst in new PerformanceCounterCategory("Thermal Zone Information").GetInstanceNames()) {
                            using (PerformanceCounter counter = new PerformanceCounter("Thermal Zone Information", "Temperature", inst, true)) {
                                // This value is treated as whole kelvin, unlike the tenths
                                // reported by ACPI.
                                double kelvin = counter.NextValue();
                                double c = kelvin - 273.15;
                                if (c <= 0 || c > 150) continue;
                                candidates.Add(new TemperatureSample { Celsius = Math.Round(c, 1), Source = "Windows thermal-zone performance counter", SensorName = inst.Trim(), CpuSpecific = false });
                            }
                        }
                    }
                } catch (Exception) { }
            }
            if (candidates.Count == 0) return null;
            // Thermal-zone readings are whole-zone, not CPU-only; return highest seen.
            return candidates.OrderByDescending(c => c.Celsius).First();
        }
    }
}
