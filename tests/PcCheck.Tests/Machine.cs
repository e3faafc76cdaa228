using System;
using System.IO;
using Xunit;

// Strings.Language, Baselines.Current and the WMI stand-in's file are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcCheck.Tests
{
    // Points the WMI stand-in (stubs/System.Management, copied beside the tests) at a machine description.
    internal static class Machine
    {
        /// <summary>
        /// The default description: an AMD laptop with one battery, an SSD system disk and an HDD.
        /// </summary>
        public static readonly string Laptop = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.json");

        public static void Use(string file)
        {
            Environment.SetEnvironmentVariable("WMI_DATA", file);
        }

        public static void UseJson(string json)
        {
            // A unique name keeps each description apart from any earlier one.
            string file = Path.Combine(Path.GetTempPath(), "pccheck-wmi-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, json);
            Use(file);
        }

        public static string TempFolder()
        {
            // A fresh folder for each call keeps one test's saved results out of another's.
            string folder = Path.Combine(Path.GetTempPath(), "pccheck-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
