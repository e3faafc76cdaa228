/*
 * These xUnit tests pin down temperature sensor choice, baseline profile validation and lookup,
 * percentile interpolation, burn-in battery drain, system disk lookup, output folder fallback,
 * JSON round trips and localized text. Most tests read static state: the machine fixture behind
 * WMI queries, Strings.Language and, in one test, the thread culture. The constructor resets the
 * first two before each test. Tests that swap the fixture with Machine.UseJson or change the
 * language affect only the rest of their own test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcCheck.Tests
{
    // The rules and error paths the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// A schema-1 profile with percentiles p10=500, p50=1000 and p90=2000. It has two CPU rows
        /// sharing one key with 3 and 9 samples, one DDR4 row with a speed and one without, one
        /// NVMe type row and one NVMe model row. The validation test breaks it with single string
        /// replacements.
        /// </summary>
        private const string Profile = "{\"schema\":1,\"generated_at\":\"2026-01-01T00:00:00Z\",\"runs\":10,\"min_samples\":3,"
            + "\"score\":{\"percentiles\":{\"p10\":500,\"p50\":1000,\"p90\":2000}},"
            + "\"cpus\":[{\"model\":\"Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz\",\"key\":\"intel core i5-8250u\",\"samples\":3,\"score\":{\"avg\":800}},"
            + "{\"model\":\"Intel Core i5-8250U (OEM)\",\"key\":\"intel core i5-8250u\",\"samples\":9,\"score\":{\"avg\":820}}],"
            + "\"memory\":[{\"type\":\"DDR4\",\"speed_mhz\":2400,\"samples\":4,\"score\":870},{\"type\":\"DDR4\",\"samples\":9,\"score\":990}],"
            + "\"disks\":[{\"type\":\"NVMe\",\"samples\":5,\"score\":1480}],"
            + "\"disk_models\":[{\"type\":\"NVMe\",\"model\":\"Samsung SSD 970 EVO Plus 500GB\",\"samples\":3,\"score\":1720}]}";

        /// <summary>
        /// xUnit creates a new instance for every test, so this constructor restores the laptop
        /// fixture and English before each one.
        /// </summary>
        public RuleTests()
        {
            Machine.Use(Machine.Laptop);
            Strings.Language = "en";
        }

        [Fact]
        public void TemperatureProbePrefersTheCpuPackageThenAcpiThenExplains()
        {
            TemperatureSample sample = new TemperatureProbe().Sample();
            Assert.Equal(68.0, sample.Celsius); // Tctl/Tdie over the hotter CPU Core #1; the GPU passed over
            Assert.True(sample.CpuSpecific);

            // This fixture offers only an ACPI zone and a GPU sensor. The ACPI reading is in
            // tenths of a kelvin: 328.2 K − 273.15 = 55.05 °C, hence a range rather than an exact
            // value. The hotter GPU sensor at 70 °C is passed over.
            Machine.UseJson("{\"root\\\\wmi\":{\"MSAcpi_ThermalZoneTemperature\":[{\"InstanceName\":\"TZ0\",\"CurrentTemperature\":3282}]},"
                + "\"root\\\\LibreHardwareMonitor\":{\"Sensor\":[{\"Name\":\"GPU Core\",\"SensorType\":\"Temperature\",\"Value\":70,\"Identifier\":\"/gpu/0/temperature/0\"}]}}");
            sample = new TemperatureProbe().Sample();
            Assert.InRange(sample.Celsius, 55.0, 55.1);
            Assert.False(sample.CpuSpecific);
            Assert.Equal("Windows ACPI thermal zone", sample.Source);

            // With no WMI data at all, the probe returns null and sets UnavailableReason instead.
            Machine.UseJson("{}");
            TemperatureProbe none = new TemperatureProbe();
            Assert.Null(none.Sample());
            Assert.NotNull(none.UnavailableReason);
        }

        [Fact]
        public void ValidateRejectsForbiddenFieldsAndIncompleteFiles()
        {
            // The untouched profile must pass. Each rejected case changes one thing: it adds an
            // extra field, renames the required cpus list, or raises the schema version.
            Baselines.Validate(Profile);
            Assert.Throws<FormatException>(() => Baselines.Validate(Profile.Replace("\"runs\"", "\"company\":\"ACME\",\"runs\"")));
            Assert.Throws<FormatException>(() => Baselines.Validate(Profile.Replace("\"cpus\"", "\"cpu_rows\"")));
            Assert.Throws<FormatException>(() => Baselines.Validate(Profile.Replace("\"schema\":1", "\"schema\":2")));
            Assert.NotNull(Baselines.Embedded);
        }

        /// <summary>
        /// A null key or year means none is expected. So the HX 370 gets no catalog key while the
        /// 365 does, and the Xeon gets a key but no release year.
        /// </summary>
        [Theory]
        [InlineData("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz", "intel core i5-8250u", 2017)]
        [InlineData("Intel(R) Core(TM) i7-10510U CPU @ 1.80GHz", "intel core i7-10510u", 2019)]
        [InlineData("11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz", "intel core i7-1165g7", 2020)]
        [InlineData("Intel(R) Core(TM) Ultra 7 255H", "intel core ultra 7 255h", 2024)]
        [InlineData("Intel(R) Core(TM) 5 120U", "intel core 5 120u", 2024)]
        [InlineData("AMD Ryzen 7 PRO 7730U with Radeon Graphics", "amd ryzen 7 pro 7730u", 2022)]
        [InlineData("AMD Ryzen AI 9 HX 370", null, null)]
        [InlineData("AMD Ryzen AI 9 365 w/ Radeon 880M", "amd ryzen ai 9 365", 2024)]
        [InlineData("Intel(R) Xeon(R) Silver 4210R CPU @ 2.40GHz", "intel xeon silver 4210r", null)]
        public void CatalogKeyAndReleaseYearFollowTheFamily(string model, string key, int? year)
        {
            Assert.Equal(key, Baselines.CatalogKey(model));
            Assert.Equal(year, InventoryCollector.CpuReleaseYear(model));
        }

        [Fact]
        public void FindersMatchExactlyThenFallBack()
        {
            Baselines b = Baselines.Parse(Profile);
            // The doubled and trailing spaces still pick the 3-sample row, so whitespace is
            // normalized before the exact model match. The next model matches neither row exactly;
            // it falls back through the shared key to the 9-sample row.
            Assert.Equal(3, b.FindCpu("Intel(R)  Core(TM) i5-8250U CPU @ 1.60GHz ").Samples);
            Assert.Equal(9, b.FindCpu("Intel Core i5-8250U").Samples);
            Assert.Null(b.FindCpu("Intel(R) Core(TM) i5-10210U"));
            Assert.Null(b.FindCpu(" "));

            // Type matching ignores case. 2400 hits the speed row (870), while 3200 and a list of
            // two speeds both fall back to the speed-less DDR4 row (990). A missing type finds
            // nothing.
            Assert.Equal(870, b.FindMemory("ddr4", "2400").Score);
            Assert.Equal(990, b.FindMemory("DDR4", "3200").Score);
            Assert.Equal(990, b.FindMemory("DDR4", "2400, 3200").Score);
            Assert.Null(b.FindMemory("DDR5", "4800"));
            Assert.Null(b.FindMemory(null, "2400"));

            // The doubled space still hits the model row (1720). An unknown NVMe model falls back
            // to the type row (1480), and HDD has no rows.
            Assert.Equal(1720, b.FindDisk("NVMe", "Samsung  SSD 970 EVO Plus 500GB").Score);
            Assert.Equal(1480, b.FindDisk("NVMe", "WD SN530").Score);
            Assert.Null(b.FindDisk("HDD", "WD SN530"));
        }

        [Fact]
        public void PercentBelowInterpolatesAndClampsAtTheEnds()
        {
            Baselines b = Baselines.Parse(Profile);
            // 750 lies halfway between p10 and p50, giving 10 + 0.5 × 40 = 30. 1500 lies halfway
            // between p50 and p90, giving 50 + 0.5 × 40 = 70. Scores outside the range clamp to 10
            // and 90, and an empty Baselines returns null.
            Assert.Equal(30.0, b.PercentBelow(750));
            Assert.Equal(70.0, b.PercentBelow(1500));
            Assert.Equal(10.0, b.PercentBelow(100));
            Assert.Equal(90.0, b.PercentBelow(5000));
            Assert.Null(new Baselines().PercentBelow(1000));
        }

        [Fact]
        public void BurnInDrainCountsOnlyARunOnBattery()
        {
            // 80 % to 65 % over 1800 seconds is 15 points in half an hour, which is 30 % per hour.
            List<BurnInSample> samples = new List<BurnInSample>
            {
                new BurnInSample { Seconds = 0, BatteryPercent = 80, OnMains = false },
                new BurnInSample { Seconds = 1800, BatteryPercent = 65, OnMains = false }
            };
            JsonObject battery = (JsonObject)BurnInResult.Build(new BurnInWorker(1), samples, new TemperatureProbe(), "", "user", "all", 0).Get("Battery");
            Assert.Equal(30.0, battery.Get("DrainPercentPerHour"));

            // Once the last sample is on mains, no drain rate is reported.
            samples[1].OnMains = true;
            battery = (JsonObject)BurnInResult.Build(new BurnInWorker(1), samples, new TemperatureProbe(), "", "user", "all", 0).Get("Battery");
            Assert.Null(battery.Get("DrainPercentPerHour"));
        }

        [Fact]
        public void SystemDiskIsFoundThroughTheAssociations()
        {
            long? number;
            Assert.Equal("Samsung SSD 860 EVO 500GB", Wmi.Text(SystemInfo.GetSystemDiskDrive(out number), "Model"));
            Assert.Equal(1L, number);

            // Renaming the disk-to-partition association breaks the chain from the system drive to
            // its physical disk, so both the drive and its number come back null.
            Machine.UseJson(File.ReadAllText(Machine.Laptop).Replace("Win32_DiskDriveToDiskPartition", "Unrelated"));
            Assert.Null(SystemInfo.GetSystemDiskDrive(out number));
            Assert.Null(number);
        }

        [Fact]
        public void ResultsGoToTheDesktopWhenTheProgramFolderIsReadOnly()
        {
            string note;
            // Putting a file where the results folder would go makes creating that folder fail.
            // This forces the fallback folder and a note. Any existing folder at that path is
            // deleted first.
            string blocker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResultStore.FolderName);
            if (Directory.Exists(blocker)) Directory.Delete(blocker, true);
            File.WriteAllText(blocker, "a file where the folder would go");
            try
            {
                string folder = ResultStore.ResolveOutputDirectory(out note);
                Assert.Equal("PC Check Results", Path.GetFileName(folder));
                Assert.NotNull(note);
            }
            finally
            {
                File.Delete(blocker);
            }
            // With the blocker gone, the folder beside the program is used and no note is given.
            Assert.Equal(blocker, ResultStore.ResolveOutputDirectory(out note));
            Assert.Null(note);
        }

        [Fact]
        public void JsonRejectsMalformedTextAndKeepsNumbersInvariant()
        {
            // Each string fails differently: empty, unclosed object, missing value, trailing
            // comma, missing colon, unterminated string, partial literal, trailing text and single
            // quotes.
            foreach (string bad in new[] { "", "{", "{\"a\":}", "[1,]", "{\"a\" 1}", "\"open", "tru", "{} x", "{'a':1}" })
            {
                Assert.Throws<FormatException>(() => JsonReader.Parse(bad));
            }
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Lithuanian uses a decimal comma, so this culture shows whether writing and reading
            // numbers stay invariant. The finally block restores the culture so it cannot leak
            // into later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("lt-LT");
            try
            {
                // Key "a" is added twice, and the round trip yields the later 1.5. The long 12
                // reads back as the double 12.0.
                string text = Json.Serialize(new JsonObject().Add("a", 0.4).Add("b", (long?)12).Add("c", new List<object> { "x\"y", null, true }).Add("a", 1.5));
                JsonObject back = (JsonObject)JsonReader.Parse(text);
                Assert.Equal(1.5, back.Get("a"));
                Assert.Equal(12.0, back.Get("b"));
                Assert.Equal(new List<object> { "x\"y", null, true }, back.Get("c"));
                Assert.Contains("0.4", Json.Serialize(0.4));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PluralsAndNumbersFollowTheLanguage()
        {
            // English groups thousands with commas and uses a separate singular form.
            Assert.Equal("1 run", Strings.Plural(1, "cmp.runs"));
            Assert.Equal("1,284 runs", Strings.Plural(1284, "cmp.runs"));
            Strings.Language = "lt";
            // Lithuanian has three forms. Numbers ending in 1 (not 11) take "gija", those ending
            // in 2 to 9 (not teens) take "gijos", and 10 to 20 or numbers ending in 0 take "gijų".
            Assert.Equal(new[] { "1 gija", "21 gija", "11 gijų", "2 gijos", "12 gijų", "10 gijų" },
                new[] { 1L, 21, 11, 2, 12, 10 }.Select(n => Strings.Plural(n, "inv.threads")));
            // The Lithuanian format groups with a no-break space and drops the fraction here. A
            // missing key falls back to the key text itself.
            Assert.Equal("12\u00A0345", Strings.Number(12345.4));
            Assert.Equal("Nežinoma", Strings.T("unknown"));
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
        }
    }
}
