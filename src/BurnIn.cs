/*
 * Runs a CPU burn-in on dedicated threads and exposes readings that a caller can sample while it
 * runs. Start launches the hashing threads and asks Windows to keep the machine and display awake;
 * Stop signals the threads, waits briefly for each and releases the request. Workers add processed
 * bytes to a shared counter, which TakeIntervalMBps and AverageMBps turn into throughput. The
 * static helpers read clock speed and battery state independently of any run, and BurnInSample
 * holds one set of such readings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PcCheck
{
    // Background worker threads that keep the CPU busy hashing for the whole burn-in.
    public sealed class BurnInWorker
    {
        /// <summary>
        /// With SetThreadExecutionState, Continuous plus the required flags keeps the system and
        /// display awake until Continuous is set alone.
        /// </summary>
        private const uint EsContinuous = 0x80000000u;
        private const uint EsSystemRequired = 0x00000001u;
        private const uint EsDisplayRequired = 0x00000002u;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint flags);

        private readonly int _threads;
        private readonly List<Thread> _workers = new List<Thread>();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Stopwatch _interval = new Stopwatch();
        private long _totalBytes;
        private long _lastBytes;
        /// <summary>
        /// Volatile so that each worker sees Stop's write at its next loop check; _totalBytes is
        /// only accessed through Interlocked.
        /// </summary>
        private volatile bool _stop;

        public BurnInWorker(int threads)
        {
            // The thread count is clamped to 1..256, so zero or negative requests still start one
            // worker.
            _threads = Math.Max(1, Math.Min(threads, 256));
        }

        public int Threads { get { return _threads; } }
        public TimeSpan Elapsed { get { return _clock.Elapsed; } }
        public bool IsRunning { get { return _clock.IsRunning; } }

        public void Start()
        {
            // A second Start while running is ignored. After Stop, Start resumes both stopwatches
            // without resetting them or the byte counter, so Elapsed and AverageMBps span both
            // runs.
            if (_clock.IsRunning) return;
            _stop = false;
            KeepAwake(true);
            _clock.Start();
            _interval.Start();
            for (int i = 0; i < _threads; i++)
            {
                // Copying i into seed gives each closure its own value, because the loop variable
                // is shared across iterations.
                int seed = 2000 + i;
                Thread worker = new Thread(delegate() { HashLoop(seed); });
                worker.IsBackground = true;
                // Background threads cannot keep the process alive, and below-normal priority lets
                // normal-priority threads run first.
                worker.Priority = ThreadPriority.BelowNormal;
                worker.Name = "BurnIn-" + i.ToString(CultureInfo.InvariantCulture);
                worker.Start();
                _workers.Add(worker);
            }
        }

        public void Stop()
        {
            _stop = true;
            // Each Join waits at most 2 seconds, so Stop can return while a worker is still
            // finishing a hash; that worker adds its remaining bytes when it exits.
            foreach (Thread worker in _workers) worker.Join(2000);
            _workers.Clear();
            _clock.Stop();
            _interval.Stop();
            KeepAwake(false);
        }

        // MB/s since the previous call.
        public double TakeIntervalMBps()
        {
            // Workers publish bytes only in 32 MiB batches and on exit, so a short interval can
            // read 0 and the next one a burst. Example: 64 MiB over 2 seconds gives 32 MB/s; the
            // 0.001-second floor prevents division by zero.
            long total = Interlocked.Read(ref _totalBytes);
            long delta = total - _lastBytes;
            _lastBytes = total;
            double seconds = Math.Max(0.001, _interval.Elapsed.TotalSeconds);
            _interval.Restart();
            return delta / (1024.0 * 1024.0) / seconds;
        }

        public double AverageMBps
        {
            get { return Interlocked.Read(ref _totalBytes) / (1024.0 * 1024.0) / Math.Max(0.001, _clock.Elapsed.TotalSeconds); }
        }

        private void HashLoop(int seed)
        {
            byte[] buffer = new byte[64 * 1024];
            uint state = (uint)seed;
            for (int i = 0; i < buffer.Length; i++)
            {
                // A linear congruential step; the top byte of each state fills the buffer, so
                // different seeds give different contents.
                state = state * 1664525u + 1013904223u;
                buffer[i] = (byte)(state >> 24);
            }
            long local = 0;
            using (SHA256 sha = SHA256.Create())
            {
                while (!_stop)
                {
                    // SHA-256 over the evolving buffer keeps real work flowing on every
                    // iteration (nothing for the compiler to elide).
                    byte[] digest = sha.ComputeHash(buffer);
                    // Folding three digest bytes into the start, middle and end makes each input
                    // depend on the previous hash.
                    buffer[0] ^= digest[0];
                    buffer[buffer.Length / 2] ^= digest[15];
                    buffer[buffer.Length - 1] ^= digest[31];
                    local += buffer.Length;
                    // Publishing every 32 MiB, or 512 hashes of 64 KiB, limits Interlocked
                    // traffic; the remainder is added after the loop.
                    if (local >= 32L * 1024 * 1024)
                    {
                        Interlocked.Add(ref _totalBytes, local);
                        local = 0;
                    }
                }
            }
            Interlocked.Add(ref _totalBytes, local);
        }

        // Keeps the screen and the machine awake for the run; restored on Stop().
        private static void KeepAwake(bool on)
        {
            // Failures of the native call are ignored so that keep-awake problems never stop the
            // burn-in.
            try { SetThreadExecutionState(on ? (EsContinuous | EsSystemRequired | EsDisplayRequired) : EsContinuous); }
            catch (Exception) { }
        }

        // Live clock speed in MHz, from the total processor performance percentage
        // applied to the nominal speed; falls back to the processor WMI class.
        public static double? ReadClockMHz(double nominalMHz)
        {
            try
            {
                // Example: a nominal 2400 MHz at 125 percent gives 3000 MHz. An empty result,
                // non-positive nominal speed, missing or zero percentage, or any exception falls
                // through to CurrentClockSpeed, which yields null unless it is positive.
                List<ManagementBaseObject> perf = Wmi.Query("SELECT PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='_Total'");
                if (perf.Count > 0 && nominalMHz > 0)
                {
                    double? pct = Wmi.Number(perf[0], "PercentProcessorPerformance");
                    if (pct.HasValue && pct.Value > 0)
                    {
                        return Math.Round(nominalMHz * pct.Value / 100.0, 0);
                    }
                }
            }
            catch (Exception) { }
            try
            {
                ManagementBaseObject processor = Wmi.First("SELECT CurrentClockSpeed FROM Win32_Processor");
                double? mhz = Wmi.Number(processor, "CurrentClockSpeed");
                return (mhz.HasValue && mhz.Value > 0) ? mhz : null;
            }
            catch (Exception) { return null; }
        }

        public static void ReadBattery(out double? percent, out bool? onMains)
        {
            percent = null;
            onMains = null;
            try
            {
                // onMains is cleared again when no battery is present or the charge fraction is
                // outside 0..1, so a machine without a battery reports neither value; a fraction
                // of 0.87 becomes 87.
                PowerStatus status = SystemInformation.PowerStatus;
                onMains = status.PowerLineStatus == PowerLineStatus.Online;
                if ((status.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0 && status.BatteryLifePercent >= 0 && status.BatteryLifePercent <= 1)
                {
                    percent = Math.Round(status.BatteryLifePercent * 100.0, 0);
                }
                else
                {
                    onMains = null;
                }
            }
            catch (Exception) { }
        }
    }

    // Sample recorded during burn-in.
    public sealed class BurnInSample
    {
        public double Seconds;
        /// <summary>
        /// The nullable fields match the nullable outputs of ReadClockMHz and ReadBattery, where
        /// null means no reading.
        /// </summary>
        public double? TemperatureC;
        public double? BatteryPercent;
        public bool? OnMains;
        public double HashMBps;
        public double? ClockMHz;
    }
}
