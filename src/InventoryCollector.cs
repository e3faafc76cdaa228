/*
 * Builds a read-only snapshot of the machine and returns it as one ordered JsonObject. Its sources
 * are SystemInfo for the OS, CPU, memory and disks, WMI queries for batteries and devices, and the
 * registry for installed programs. Run goes through six phases one after another. Before each
 * phase it calls the step callback with that phase's key, in the same order as StepKeys, and then
 * writes a log line, so a caller can show progress. CpuReleaseYear turns the CPU model into a
 * launch year, and Run derives the CPU's age from that year. Save writes a finished result through
 * ResultStore and then records the file path in the same object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PcCheck
{
    // Read-only hardware and software inventory: no load, no scoring.
    public sealed class InventoryCollector
    {
        /// <summary>
        /// Written first into every result as ResultVersion, so a reader of saved files can check
        /// which field layout it holds.
        /// </summary>
        public const string ResultVersion = "inventory-1.0";

        // Ordered phases of the inventory.
        public static readonly string[] StepKeys = { "system", "hardware", "disks", "battery", "devices", "software" };

        /// <summary>
        /// This path is relative to a hive. InstalledSoftware opens it under both LocalMachine and
        /// CurrentUser, and also derives the WOW6432Node variant by inserting that segment after
        /// the SOFTWARE\ prefix.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly Action<string> _log;
        private readonly Action<string> _step;

        public InventoryCollector(Action<string> log, Action<string> step)
        {
            // Null callbacks become no-op delegates, so Run can call _log and _step without
            // checking them.
            _log = log ?? delegate(string message) { };
            _step = step ?? delegate(string phase) { };
        }

        /// <summary>
        /// Runs on the calling thread. Only the system-disk lookup and the registry reads are
        /// guarded in this class, so a failure in any other phase is not caught here.
        /// </summary>
        public JsonObject Run()
        {
            _step("system");
            _log("Collecting system information.");
            OsInfo os = SystemInfo.GetOs();

            _step("hardware");
            _log("Reading processor and memory.");
            CpuInfo cpu = SystemInfo.GetCpu();
            MemoryInfo ram = SystemInfo.GetMemory();
            // Derived from the model string alone. It is null when no known family matches, which
            // also leaves CpuAgeYears null.
            int? releaseYear = CpuReleaseYear(cpu.Model);

            _step("disks");
            _log("Reading disks.");
            // Holds the system disk's number, which is used only to set IsSystem below. A failure
            // in the lookup is swallowed so that the disk list is still produced.
            long? systemDisk = null;
            try
            {
                SystemInfo.GetSystemDiskDrive(out systemDisk);
            }
            catch (Exception)
            {
            }
            List<object> disks = new List<object>();
            foreach (StorageDisk disk in SystemInfo.GetPhysicalDisks())
            {
                // An NVMe bus takes precedence over the media type. Otherwise only SSD or HDD pass
                // through, and anything else, including null, becomes Unknown. Example: BusType
                // SATA with MediaType SSD gives SSD.
                string type = disk.BusType == "NVMe" ? "NVMe" : (disk.MediaType == "SSD" || disk.MediaType == "HDD" ? disk.MediaType : "Unknown");
                // SizeGB divides bytes by 2^30 and rounds to two places, so 512110190592 bytes
                // gives 476.94. IsSystem is false whenever the system disk number is unknown.
                disks.Add(new JsonObject()
                    .Add("Model", disk.FriendlyName)
                    .Add("BusType", disk.BusType)
                    .Add("Type", type)
                    .Add("SizeGB", disk.SizeBytes.HasValue ? (object)Math.Round(disk.SizeBytes.Value / 1073741824.0, 2) : null)
                    .Add("IsSystem", systemDisk.HasValue && disk.Number == systemDisk));
            }

            _step("battery");
            _log("Reading battery health.");
            // The three root\wmi classes and Win32_Battery are separate queries, and their rows
            // are paired by position: row i of each query is taken as the same battery.
            List<ManagementBaseObject> designed = Wmi.Query("root\\wmi", "SELECT * FROM BatteryStaticData");
            List<ManagementBaseObject> full = Wmi.Query("root\\wmi", "SELECT * FROM BatteryFullChargedCapacity");
            List<ManagementBaseObject> cycles = Wmi.Query("root\\wmi", "SELECT * FROM BatteryCycleCount");
            List<object> batteries = new List<object>();
            List<ManagementBaseObject> batteryRows = Wmi.Query("SELECT * FROM Win32_Battery");
            // Adds one entry per Win32_Battery row, so a machine with no battery gets an empty
            // list. When a root\wmi query returns fewer rows, the matching fields are null.
            for (int i = 0; i < batteryRows.Count; i++)
            {
                double? design = i < designed.Count ? Wmi.Number(designed[i], "DesignedCapacity") : null;
                double? charged = i < full.Count ? Wmi.Number(full[i], "FullChargedCapacity") : null;
                // HealthPercent needs a design capacity above zero and a charged value; the lifted
                // comparison is false when design is null. Example: design 50000 and full charge
                // 42500 give 42500 / 50000 * 100 = 85.0.
                batteries.Add(new JsonObject()
                    .Add("Name", Wmi.Text(batteryRows[i], "Name"))
                    .Add("DesignCapacity", design)
                    .Add("FullChargeCapacity", charged)
                    .Add("HealthPercent", design > 0 && charged.HasValue ? (object)Math.Round(charged.Value / design.Value * 100.0, 1) : null)
                    .Add("CycleCount", i < cycles.Count ? Wmi.Integer(cycles[i], "CycleCount") : null)
                    .Add("EstimatedChargeRemaining", Wmi.Integer(batteryRows[i], "EstimatedChargeRemaining")));
            }

            _step("devices");
            _log("Reading monitors, printers and display adapters.");
            // Each device list maps the query rows straight to small objects, and an empty query
            // gives an empty list.
            List<object> monitors = Wmi.Query("SELECT * FROM Win32_DesktopMonitor").Select(delegate(ManagementBaseObject o)
            {
                return (object)new JsonObject().Add("Model", Wmi.Text(o, "Name")).Add("Manufacturer", Wmi.Text(o, "MonitorManufacturer"));
            }).ToList();
            List<object> printers = Wmi.Query("SELECT * FROM Win32_Printer").Select(delegate(ManagementBaseObject o)
            {
                // Default is compared with the exact text "True", so any other text or a missing
                // value gives false.
                return (object)new JsonObject().Add("Name", Wmi.Text(o, "Name")).Add("Default", Wmi.Text(o, "Default") == "True");
            }).ToList();
            List<object> adapters = Wmi.Query("SELECT * FROM Win32_VideoController").Select(delegate(ManagementBaseObject o)
            {
                return (object)new JsonObject().Add("Name", Wmi.Text(o, "Name")).Add("DriverVersion", Wmi.Text(o, "DriverVersion"));
            }).ToList();

            _step("software");
            _log("Reading installed software.");
            List<object> software = InstalledSoftware();
            _log(string.Format(CultureInfo.InvariantCulture, "{0} programs found.", software.Count));

            // The order of the fields here is the order in the saved JSON, because JsonObject
            // keeps insertion order. CpuAgeYears subtracts the release year from the local clock's
            // current year.
            return new JsonObject()
                .Add("ResultVersion", ResultVersion)
                .Add("Timestamp", SystemInfo.Timestamp())
                .Add("ComputerName", SystemInfo.ComputerName)
                .Add("OsCaption", os.Caption)
                .Add("OsVersion", os.Version)
                .Add("OsInstallDate", os.InstallDate)
                .Add("CpuModel", cpu.Model)
                .Add("CpuCores", cpu.Cores)
                .Add("CpuLogicalProcessors", cpu.LogicalProcessors)
                .Add("CpuMaxGHz", cpu.MaxGHz)
                .Add("CpuReleaseYear", releaseYear)
                .Add("CpuAgeYears", releaseYear.HasValue ? (object)(DateTime.Now.Year - releaseYear.Value) : null)
                .Add("RamGB", ram.TotalGB)
                .Add("RamType", ram.Type)
                .Add("RamSpeedMHz", ram.SpeedMHz)
                .Add("RamModules", ram.ModuleCount)
                .Add("Disks", disks)
                .Add("Batteries", batteries)
                .Add("Monitors", monitors)
                .Add("Printers", printers)
                .Add("DisplayAdapters", adapters)
                .Add("InstalledSoftware", software)
                .Add("ToolName", SystemInfo.ToolName)
                .Add("ToolVersion", SystemInfo.ToolVersion);
        }

        /// <summary>
        /// Builds the file name from the stored ComputerName, passed through SafeComputerName, plus
        /// a ResultStore timestamp. ResultJsonPath is added only after ResultStore.Save returns, so
        /// callers holding result can see where it was written.
        /// </summary>
        public static string Save(JsonObject result, string directory)
        {
            string file = SystemInfo.SafeComputerName((string)result.Get("ComputerName")) + "-inventory-" + ResultStore.FileTimestamp() + ".json";
            string path = ResultStore.Save(directory, file, result);
            result.Add("ResultJsonPath", path);
            return path;
        }

        // Launch year of the CPU's family, read from its catalog key.
        public static int? CpuReleaseYear(string model)
        {
            // A model with no catalog key becomes an empty key. That key matches none of the
            // patterns below, so the result is null.
            string key = Baselines.CatalogKey(model) ?? string.Empty;
            // For Core Ultra keys, the digit after the tier picks the series: 1 gives 2023 and 2
            // gives 2024.
            Match m = Regex.Match(key, @"^intel core ultra \d ([12])");
            if (m.Success) return m.Groups[1].Value == "1" ? 2023 : 2024;
            // A Core 3, 5 or 7 key with a three-digit model starting with 1 gives 2024, and so
            // does any Ryzen AI key.
            if (Regex.IsMatch(key, @"^intel core [357] 1\d\d") || key.StartsWith("amd ryzen ai ", StringComparison.Ordinal)) return 2024;
            m = Regex.Match(key, @"^intel core i\d-(\d{4,5})");
            if (m.Success)
            {
                string number = m.Groups[1].Value;
                // The generation is the first two digits of a five-digit number, or of a
                // four-digit number starting with 1; otherwise it is the first digit. Examples:
                // 12700 gives 12, 1065 gives 10, 8250 gives 8.
                int generation = int.Parse(number.Length == 5 || number[0] == '1' ? number.Substring(0, 2) : number.Substring(0, 1), CultureInfo.InvariantCulture);
                // The table is indexed by generation, and a zero entry yields null. Traces: 12
                // gives 2021 and 8 gives 2017; 15 or more is past the table's end and gives null.
                int[] years = { 0, 0, 2011, 2012, 2013, 2015, 2015, 2017, 2017, 2018, 2019, 2020, 2021, 2022, 2023 };
                return generation < years.Length && years[generation] > 0 ? (int?)years[generation] : null;
            }
            // The first digit of the four-digit Ryzen model indexes the table. The pattern only
            // admits 1-9, so the index is always in range. Example: amd ryzen 5 5600 gives index
            // 5, which is 2020.
            m = Regex.Match(key, @"^amd ryzen \d (?:pro )?([1-9])\d{3}");
            if (m.Success) return new[] { 0, 2017, 2018, 2019, 2020, 2020, 2022, 2022, 2024, 2024 }[m.Groups[1].Value[0] - '0'];
            return null;
        }

        // Programs from the Uninstall keys (64- and 32-bit, machine and user), without
        // system components; the same name and version once, sorted by name.
        private static List<object> InstalledSoftware()
        {
            // found keeps discovery order until the final sort. seen holds the name-and-version
            // keys, compared ignoring case.
            List<JsonObject> found = new List<JsonObject>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Four locations in all: the native and WOW6432Node Uninstall keys under each hive. A
            // path that does not exist opens as null and is skipped.
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string path in new[] { UninstallKey, UninstallKey.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") })
                {
                    // A failure opening one location drops only that location.
                    try
                    {
                        using (RegistryKey uninstall = root.OpenSubKey(path))
                        {
                            if (uninstall == null) continue;
                            foreach (string name in uninstall.GetSubKeyNames())
                            {
                                // Each entry is guarded on its own, so one unreadable subkey does
                                // not end the enumeration.
                                try
                                {
                                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                                    {
                                        // Convert.ToString turns a missing value into an empty
                                        // string. Blank or absent names are therefore skipped,
                                        // along with entries whose SystemComponent value reads as
                                        // 1.
                                        string displayName = entry == null ? null : Convert.ToString(entry.GetValue("DisplayName"), CultureInfo.InvariantCulture);
                                        if (string.IsNullOrWhiteSpace(displayName) || Convert.ToString(entry.GetValue("SystemComponent"), CultureInfo.InvariantCulture) == "1") continue;
                                        string version = Convert.ToString(entry.GetValue("DisplayVersion"), CultureInfo.InvariantCulture);
                                        if (!seen.Add(displayName.Trim() + "\u0001" + version)) continue;
                                        // Publisher and InstallDate are cast with as string, so a
                                        // value stored with a non-string registry type comes out
                                        // as null.
                                        found.Add(new JsonObject()
                                            .Add("Name", displayName.Trim())
                                            .Add("Version", version)
                                            .Add("Publisher", entry.GetValue("Publisher") as string)
                                            .Add("InstallDate", entry.GetValue("InstallDate") as string));
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // OrderBy is a stable sort, so names that are equal ignoring case, such as two
            // versions of one program, keep their discovery order.
            return found.OrderBy(delegate(JsonObject s) { return (string)s.Get("Name"); }, StringComparer.OrdinalIgnoreCase).Cast<object>().ToList();
        }
    }
}
