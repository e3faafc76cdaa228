using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PcCheck
{
    // Writes the results file. By default it sits in a "results" folder beside the
    // program; when that location cannot be written to, it falls back to Desktop\PC Check Results.
    public static class ResultStore
    {
        public const string FolderName = "results";

        // The folder results will be written to. When the tool's own folder is read-only
        // (USB stick, read-only share, a faulty PC), it falls back to Desktop\PC Check Results
        // and explains this through `note`.
        public static string ResolveOutputDirectory(out string note)
        {
            note = null;
            string primary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName);
            // Only the folder beside the program is probed; the Desktop fallback is returned
            // without a write test.
            if (IsWritable(primary))
            {
                return primary;
            }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string fallback = Path.Combine(desktop, "PC Check Results");
            note = "The program folder is read-only, so results are saved on the Desktop instead.";
            return fallback;
        }

        private static bool IsWritable(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                // A unique probe name cannot collide with an existing file; writing and deleting
                // it checks real write access, which folder creation alone does not prove.
                string probe = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including a failed delete, counts as not writable.
                return false;
            }
        }

        public static string Save(string directory, string fileName, object result)
        {
            // The folder is created here because the Desktop fallback was never created while
            // resolving.
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName);
            // UTF-8 without BOM.
            File.WriteAllText(path, Json.Serialize(result), new UTF8Encoding(false));
            return path;
        }

        // A filesystem-safe local timestamp for the saved file name.
        public static string FileTimestamp()
        {
            // Invariant culture keeps digits and separators fixed, and the format has no colons,
            // which file names cannot contain.
            return DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }
    }
}
