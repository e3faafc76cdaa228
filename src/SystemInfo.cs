/*
 * Collects a snapshot of the operating system, processor, memory and disks through WMI queries and
 * turns raw numeric codes into readable names. Each Get method runs its own queries and fills a
 * small plain-field result object. The only state here is constants, so the methods can be called
 * in any order. The system disk is found by walking from the system drive letter to its partition
 * and then to the physical drive. The Storage-namespace queries return separate rows for disks and
 * physical disks. Missing or zero values mostly become null, 0 or "Unknown".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PcCheck
{
    // Read-only inventory of the machine running the check. No administrator rights
    // required: everything below reads plain WMI classes.
    public static class SystemInfo
    {
        public const string ToolName = "IT Broliai PC Check";
        public const string ToolVersion = "1.2.0";

        // MSFT_Disk / MSFT_PhysicalDisk live in the Storage namespace.
        private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

        // Calendar date, locale-independent: "2026-05-14 10:30:05".
        public static string Timestamp()
        {
            // The invariant culture keeps digits and separators independent of the user's regional
            // settings. This is the readable form; saved file names use the compact pattern in
            // ResultStore.FileTimestamp.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        // File-name-safe form of a PC name: whitelists A-Z a-z 0-9 _ - and underscores the rest.
        public static string SafeComputerName(string name)
        {
            // A null name becomes "PC". Each character outside the allowed set becomes one
            // underscore, so the length never changes: "DESK.01 A" yields "DESK_01_A".
            return Regex.Replace(name ?? "PC", @"[^A-Za-z0-9_-]", "_");
        }

        public static OsInfo GetOs()
        {
            // Only the first instance is read. InstallDate is reformatted with the same invariant
            // pattern as Timestamp and stays null when Wmi.Date yields no value.
            ManagementBaseObject os = Wmi.First("SELECT * FROM Win32_OperatingSystem");
            OsInfo info = new OsInfo();
            info.Caption = Wmi.Text(os, "Caption");
            info.Version = Wmi.Text(os, "Version");
            DateTime? installed = Wmi.Date(os, "InstallDate");
            info.InstallDate = installed.HasValue
                ? installed.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : null;
            return info;
        }

        public static CpuInfo GetCpu()
        {
            ManagementBaseObject cpu = Wmi.First("SELECT * FROM Win32_Processor");
            CpuInfo info = new CpuInfo();
            info.Model = Wmi.CollapseWhitespace(Wmi.Text(cpu, "Name"));
            // A missing core or thread count is stored as 0, not null, so 0 here means the count
            // is unknown.
            info.Cores = (int)(Wmi.Integer(cpu, "NumberOfCores") ?? 0);
            info.LogicalProcessors = (int)(Wmi.Integer(cpu, "NumberOfLogicalProcessors") ?? 0);

            long? maxMhz = Wmi.Integer(cpu, "MaxClockSpeed");
            // MaxClockSpeed is in MHz, so 3600 becomes 3.6 GHz, rounded to two decimals. A missing
            // or zero value gives null.
            info.MaxGHz = maxMhz.HasValue && maxMhz.Value > 0 ? Math.Round(maxMhz.Value / 1000.0, 2) : (double?)null;
            return info;
        }

        public static MemoryInfo GetMemory()
        {
            // Each row is one installed module, so ModuleCount is the row count. With no rows,
            // TotalGB becomes null and both text fields become "Unknown".
            List<ManagementBaseObject> modules = Wmi.Query("SELECT * FROM Win32_PhysicalMemory");

            double total = 0;
            List<string> types = new List<string>();
            List<long> speeds = new List<long>();

            foreach (ManagementBaseObject module in modules)
            {
                // Capacity is in bytes and summed across modules; a module without a readable
                // capacity adds nothing.
                total += Wmi.Number(module, "Capacity") ?? 0;

                string type = MemoryTypeName(Wmi.Integer(module, "SMBIOSMemoryType"), Wmi.Integer(module, "MemoryType"));
                // Each type is kept once, compared case-insensitively, so four DDR4 modules give
                // one entry. The table's literal "Unknown" is non-empty, so it can appear here
                // beside real types.
                if (!string.IsNullOrEmpty(type) && !types.Contains(type, StringComparer.CurrentCultureIgnoreCase))
                {
                    types.Add(type);
                }

                // ConfiguredClockSpeed is the speed the module is running at; Speed is its
                // rated speed. Take whichever is present, configured first.
                long? configured = Wmi.Integer(module, "ConfiguredClockSpeed");
                long? rated = Wmi.Integer(module, "Speed");
                // Zero counts as absent, so a module reporting ConfiguredClockSpeed 0 and Speed
                // 3200 contributes 3200. Repeated speeds are added only once.
                long? speed = configured.HasValue && configured.Value > 0 ? configured : (rated.HasValue && rated.Value > 0 ? rated : null);
                if (speed.HasValue && !speeds.Contains(speed.Value))
                {
                    speeds.Add(speed.Value);
                }
            }

            // Sorting makes the joined strings independent of slot order: modules at 3200 and 2666
            // MHz give "2666, 3200".
            types.Sort(StringComparer.CurrentCultureIgnoreCase);
            speeds.Sort();

            MemoryInfo info = new MemoryInfo();
            // Converts bytes to units of 1024 cubed: two modules of 8589934592 bytes total
            // 17179869184, divided by 1073741824 that is 16.0.
            info.TotalGB = total > 0 ? Math.Round(total / (1024.0 * 1024.0 * 1024.0), 2) : (double?)null;
            info.Type = types.Count > 0 ? string.Join(", ", types) : "Unknown";
            info.ModuleCount = modules.Count;
            info.SpeedMHz = speeds.Count > 0 ? string.Join(", ", speeds.ConvertAll(delegate(long s) {
                return s.ToString(CultureInfo.InvariantCulture);
            })) : "Unknown";
            return info;
        }

        // DDR5 / DDR4 / DDR3 / DDR2 / ... Falls back to the older MemoryType field.
        public static string MemoryTypeName(long? smbiosMemoryType, long? memoryType)
        {
            // SMBIOS code 0 or 2 names no type. Its codes 3-20 (DRAM to DDR2 FB-DIMM) differ from
            // the MemoryType codes in this table: SMBIOS 3 is DRAM (2 here), 4-20 are 2 less.
            if (smbiosMemoryType == 0 || smbiosMemoryType == 2) smbiosMemoryType = null;
            else if (smbiosMemoryType >= 3 && smbiosMemoryType <= 20) smbiosMemoryType = smbiosMemoryType == 3 ? 2 : smbiosMemoryType + 2;
            // The table uses MemoryType numbering and has no entry for 23; remapped SMBIOS codes
            // are looked up in it too. For example, SMBIOS 26 lies outside 3-20, stays 26 and
            // reads "DDR4", while SMBIOS 18 becomes 20 and reads "DDR".
            Dictionary<long, string> names = new Dictionary<long, string>();
            names[0] = "Unknown";
            names[1] = "Other";
            names[2] = "DRAM";
            names[3] = "Synchronous DRAM";
            names[4] = "Cache DRAM";
            names[5] = "EDO";
            names[6] = "EDRAM";
            names[7] = "VRAM";
            names[8] = "SRAM";
            names[9] = "RAM";
            names[10] = "ROM";
            names[11] = "Flash";
            names[12] = "EEPROM";
            names[13] = "FEPROM";
            names[14] = "EPROM";
            names[15] = "CDRAM";
            names[16] = "3DRAM";
            names[17] = "SDRAM";
            names[18] = "SGRAM";
            names[19] = "RDRAM";
            names[20] = "DDR";
            names[21] = "DDR2";
            names[22] = "DDR2 FB-DIMM";
            names[24] = "DDR3";
            names[25] = "FBD2";
            names[26] = "DDR4";
            names[27] = "LPDDR";
            names[28] = "LPDDR2";
            names[29] = "LPDDR3";
            names[30] = "LPDDR4";
            names[31] = "Logical non-volatile device";
            names[32] = "HBM";
            names[33] = "HBM2";
            names[34] = "DDR5";
            names[35] = "LPDDR5";
            names[36] = "HBM3";

            // The SMBIOS code wins whenever it maps to a name, even "Other". The older MemoryType
            // is used only when the SMBIOS code is null, was cleared above, or has no entry.
            foreach (long? code in new long?[] { smbiosMemoryType, memoryType })
            {
                if (code.HasValue && names.ContainsKey(code.Value))
                {
                    return names[code.Value];
                }
            }
            // Reached when neither code has an entry, for example when both are null or both are
            // 23.
            return "Unknown";
        }

        // The disk Windows is installed on: resolve the system drive letter to its partition
        // and then to the physical disk behind it. Returns the Win32_DiskDrive and writes its
        // index into `diskNumber`.
        public static ManagementBaseObject GetSystemDiskDrive(out long? diskNumber)
        {
            diskNumber = null;

            // If the variable is unset, "C:" is assumed.
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            // Win32_LogicalDisk device IDs carry no trailing backslash, so "C:\" is cut to "C:".
            string driveId = systemDrive.TrimEnd('\\');

            // Single quotes are backslash-escaped because the ID sits inside a quoted WQL key.
            List<ManagementBaseObject> partitions = Wmi.Query(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveId.Replace("'", "\\'") + "'} " +
                "WHERE AssocClass=Win32_LogicalDiskToPartition");
            // Each lookup step returns null on an empty result, and diskNumber then stays null as
            // well.
            if (partitions.Count == 0)
            {
                return null;
            }

            // Only the first partition is used here, and only the first drive below. A system
            // volume spread over several disks resolves to whichever is listed first.
            string partitionId = Wmi.Text(partitions[0], "DeviceID");
            if (string.IsNullOrEmpty(partitionId))
            {
                return null;
            }

            List<ManagementBaseObject> disks = Wmi.Query(
                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId.Replace("'", "\\'") + "'} " +
                "WHERE AssocClass=Win32_DiskDriveToDiskPartition");
            if (disks.Count == 0)
            {
                return null;
            }

            ManagementBaseObject drive = disks[0];
            // The index is parsed from the drive's DeviceID text. A DeviceID without the
            // PHYSICALDRIVE pattern leaves diskNumber null even though the drive is still
            // returned.
            diskNumber = ParsePhysicalDriveNumber(Wmi.Text(drive, "DeviceID"));
            return drive;
        }

        // "\\.\PHYSICALDRIVE1" -> 1.
        public static long? ParsePhysicalDriveNumber(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return null;
            }
            // The match is case-insensitive and may sit anywhere in the string, so
            // "\\.\PhysicalDrive12" gives 12.
            Match match = Regex.Match(deviceId, @"PHYSICALDRIVE(\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }
            return long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // MSFT_Disk - present on Windows 8 / Server 2012 and newer.
        public static List<StorageDisk> GetStorageDisks()
        {
            List<StorageDisk> result = new List<StorageDisk>();
            // Each MSFT_Disk row fills Number, name, bus, partition style, serial and size;
            // DeviceId and MediaType stay null on these rows.
            foreach (ManagementBaseObject disk in Wmi.Query(StorageNamespace, "SELECT * FROM MSFT_Disk"))
            {
                StorageDisk row = new StorageDisk();
                row.Number = Wmi.Integer(disk, "Number");
                row.FriendlyName = Wmi.Text(disk, "FriendlyName");
                row.BusType = BusTypeName(Wmi.Integer(disk, "BusType"));
                row.PartitionStyle = PartitionStyleName(Wmi.Integer(disk, "PartitionStyle"));
                row.SerialNumber = Wmi.Text(disk, "SerialNumber");
                row.SizeBytes = Wmi.Number(disk, "Size");
                result.Add(row);
            }
            return result;
        }

        public static List<StorageDisk> GetPhysicalDisks()
        {
            List<StorageDisk> result = new List<StorageDisk>();
            // These rows fill DeviceId and MediaType instead of PartitionStyle.
            foreach (ManagementBaseObject disk in Wmi.Query(StorageNamespace, "SELECT * FROM MSFT_PhysicalDisk"))
            {
                StorageDisk row = new StorageDisk();
                row.DeviceId = Wmi.Text(disk, "DeviceId");
                // Number is not read as its own property here; it is derived from the DeviceId
                // text through Wmi.ToInteger.
                row.Number = Wmi.ToInteger(row.DeviceId);
                row.FriendlyName = Wmi.Text(disk, "FriendlyName");
                row.BusType = BusTypeName(Wmi.Integer(disk, "BusType"));
                row.MediaType = MediaTypeName(Wmi.Integer(disk, "MediaType"));
                row.SerialNumber = Wmi.Text(disk, "SerialNumber");
                row.SizeBytes = Wmi.Number(disk, "Size");
                result.Add(row);
            }
            return result;
        }

        public static string BusTypeName(long? value)
        {
            // Null input gives null, which stays distinct from code 0, "Unknown". Codes without a
            // case come back as their decimal digits, so 20 yields "20".
            if (!value.HasValue)
            {
                return null;
            }
            switch (value.Value)
            {
                case 0: return "Unknown";
                case 1: return "SCSI";
                case 2: return "ATAPI";
                case 3: return "ATA";
                case 4: return "1394";
                case 5: return "SSA";
                case 6: return "Fibre Channel";
                case 7: return "USB";
                case 8: return "RAID";
                case 9: return "iSCSI";
                case 10: return "SAS";
                case 11: return "SATA";
                case 12: return "SD";
                case 13: return "MMC";
                case 14: return "Virtual";
                case 15: return "File Backed Virtual";
                case 16: return "Storage Spaces";
                case 17: return "NVMe";
                case 18: return "SCM";
                case 19: return "UFS";
                default: return value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string MediaTypeName(long? value)
        {
            // Same null and fallback rules as BusTypeName; codes 1 and 2 have no case and read "1"
            // and "2".
            if (!value.HasValue)
            {
                return null;
            }
            switch (value.Value)
            {
                case 0: return "Unspecified";
                case 3: return "HDD";
                case 4: return "SSD";
                case 5: return "SCM";
                default: return value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string PartitionStyleName(long? value)
        {
            // Same null and fallback rules as BusTypeName.
            if (!value.HasValue)
            {
                return null;
            }
            switch (value.Value)
            {
                case 0: return "Unknown";
                case 1: return "MBR";
                case 2: return "GPT";
                default: return value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// The result types hold only public fields and have no logic; in the nullable fields, null
    /// marks a value the Get methods could not produce.
    /// </summary>
    public sealed class OsInfo
    {
        public string Caption;
        public string Version;
        public string InstallDate;
    }

    public sealed class CpuInfo
    {
        public string Model;
        public int Cores;
        public int LogicalProcessors;
        public double? MaxGHz;
    }

    public sealed class MemoryInfo
    {
        /// <summary>
        /// Capacity bytes divided by 1024 cubed, rounded to two places; SpeedMHz is text such as
        /// "2666, 3200" or "Unknown".
        /// </summary>
        public double? TotalGB;
        public string Type;
        public string SpeedMHz;
        public int ModuleCount;
    }

    /// <summary>
    /// One row type serves both disk queries, so each row leaves the fields its query does not read
    /// as null. SizeBytes holds bytes as a double.
    /// </summary>
    public sealed class StorageDisk
    {
        public long? Number;
        public string DeviceId;
        public string FriendlyName;
        public string BusType;
        public string MediaType;
        public string PartitionStyle;
        public string SerialNumber;
        public double? SizeBytes;
    }
}
