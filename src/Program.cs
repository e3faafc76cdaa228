using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PcCheck
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms expects its UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool quiet;
            string[] tasks = ReadArguments(args, out quiet);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(tasks, quiet));
        }

        // "benchmark inventory --quiet": tasks in the order given; "-", "--" and "/" prefixes are optional.
        // Only the tasks MainForm knows are kept; any other word is passed over.
        public static string[] ReadArguments(string[] args, out bool quiet)
        {
            quiet = false;
            List<string> tasks = new List<string>();
            // A null array counts as no arguments. Repeats are kept, so "benchmark benchmark"
            // queues it twice.
            foreach (string arg in args ?? new string[0])
            {
                // "--Quiet", "/QUIET" and "quiet" all match. Case is folded without regard to the
                // current culture.
                string word = arg.TrimStart('-', '/').ToLowerInvariant();
                if (word == "quiet")
                {
                    quiet = true;
                }
                else if (word == "benchmark" || word == "inventory" || word == "burnin")
                {
                    tasks.Add(word);
                }
            }
            return tasks.ToArray();
        }
    }
}
