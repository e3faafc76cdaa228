/*
 * Times synthetic workloads and reports their throughput. CPU work is SHA-256 hashing on one or
 * several threads, memory work is block copies between two buffers, and disk work is sequential
 * and random I/O on a temporary file. The CPU, memory and timed random-disk loops repeat until a
 * Stopwatch passes the given seconds, then divide the work done by the measured time. The
 * sequential disk passes instead move a fixed amount, the whole file. All rates use MiB, 1,048,576
 * bytes, and results come back as plain field records.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace PcPerf
{
    /// <summary>
    /// MBps is in MiB per second, measured over Seconds of elapsed time.
    /// </summary>
    public sealed class ThroughputResult
    {
        public double MBps;
        public double Seconds;
        public int Threads;
    }

    /// <summary>
    /// Filled in by DiskMixed. FileMB and RandomSecondsEach echo the arguments exactly as they were
    /// passed.
    /// </summary>
    public sealed class DiskResult
    {
        public double SeqWriteMBps;
        public double SeqReadMBps;
        public double RandomWriteMBps;
        public double RandomReadMBps;
        public double RandomWriteIOPS;
        public double RandomReadIOPS;
        public double MixedMBps;
        public int FileMB;
        public int RandomSecondsEach;
    }

    // The measurements behind the score. Each CPU and memory test runs for the seconds
    // it is given (not a fixed amount of work), so the running screen's countdown holds.
    public static class NativeBenchmark
    {
        private const double Megabyte = 1024.0 * 1024.0;

        public static ThroughputResult CpuHashSingle(int seconds)
        {
            return CpuHashMulti(seconds, 1);
        }

        // SHA-256 over a 64 KiB buffer on `threads` threads at once; MBps is their sum.
        public static ThroughputResult CpuHashMulti(int seconds, int threads)
        {
            // A thread count below 1 is raised to 1.
            threads = Math.Max(1, threads);
            long totalBytes = 0;
            // A single stopwatch, started before the workers are created, is shared by all of
            // them. Thread start-up therefore counts in the elapsed time, and every worker stops
            // at the same deadline.
            Stopwatch clock = Stopwatch.StartNew();
            Thread[] workers = new Thread[threads];
            for (int i = 0; i < threads; i++)
            {
                int seed = 1000 + i;
                workers[i] = new Thread(delegate()
                {
                    byte[] buffer = new byte[64 * 1024];
                    new Random(seed).NextBytes(buffer);
                    long local = 0;
                    using (SHA256 sha = SHA256.Create())
                    {
                        // A seconds value of zero or less means no hashing and an MBps of 0.
                        while (clock.Elapsed.TotalSeconds < seconds)
                        {
                            byte[] digest = sha.ComputeHash(buffer);
                            // Feeding a digest byte back into the buffer makes each hash depend on
                            // the one before it.
                            buffer[0] ^= digest[0];
                            local += buffer.Length;
                        }
                    }
                    // Each worker adds its count once, at the end, so the hashing loop touches no
                    // shared state.
                    Interlocked.Add(ref totalBytes, local);
                });
                workers[i].IsBackground = true;
                workers[i].Start();
            }
            foreach (Thread worker in workers)
            {
                worker.Join();
            }
            // Read after all the joins, so it includes each thread's last hash past the deadline.
            // Example: 4 threads hashing 1000 MiB each in 5.0 s give 4000 / 5 = 800 MBps.
            double elapsed = clock.Elapsed.TotalSeconds;
            return new ThroughputResult { MBps = totalBytes / Megabyte / elapsed, Seconds = elapsed, Threads = threads };
        }

        // Copies between two buffers of bufferMB MB, back and forth, for that many seconds.
        public static ThroughputResult MemoryCopy(int seconds, int bufferMB)
        {
            // A bufferMB below 1 becomes 1 MiB. Two buffers of this length are allocated, so
            // memory use is twice the length.
            int length = Math.Max(1, bufferMB) * 1024 * 1024;
            byte[] a = new byte[length];
            byte[] b = new byte[length];
            new Random(7).NextBytes(a);
            long copied = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Buffer.BlockCopy(a, 0, b, 0, length);
                // Swapping makes the next pass copy back the other way. copied counts each pass
                // once, so a 64 MiB buffer copied 100 times in 2 s gives 6400 / 2 = 3200 MBps.
                byte[] swap = a;
                a = b;
                b = swap;
                copied += length;
            }
            double elapsed = clock.Elapsed.TotalSeconds;
            return new ThroughputResult { MBps = copied / Megabyte / elapsed, Seconds = elapsed, Threads = 1 };
        }

        // Sequential write and read of the whole file in 1 MiB blocks, then random 4 KiB
        // writes and reads for randomSecondsEach seconds each. The file is always deleted.
        // The reads bypass the file cache (FILE_FLAG_NO_BUFFERING), which needs a sector-aligned buffer.
        public static DiskResult DiskMixed(string path, int fileMB, int randomSecondsEach)
        {
            const int block = 1024 * 1024;
            const int page = 4096;
            const FileOptions noBuffering = (FileOptions)0x20000000;
            DiskResult result = new DiskResult { FileMB = fileMB, RandomSecondsEach = randomSecondsEach };
            // A fileMB below 1 becomes 1 MiB here, while FileMB keeps the value that was passed.
            long length = (long)Math.Max(1, fileMB) * block;
            // The extra page lets a full block that starts on a page boundary fit inside the
            // array.
            byte[] data = new byte[block + page];
            new Random(11).NextBytes(data);
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            // start is the number of bytes to skip so that data plus start lies on a 4096-byte
            // boundary. An address at 2608 mod 4096 gives start 1488, and an already aligned
            // address gives 0. The array is pinned first, so it cannot move after its address is
            // read.
            int start = (int)((page - pinned.AddrOfPinnedObject().ToInt64() % page) % page);
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                // The write pass does not bypass the cache, so it can use offset 0. WriteThrough
                // plus Flush(true) make the timing include the data reaching the disk.
                using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, page, FileOptions.WriteThrough))
                {
                    for (long written = 0; written < length; written += block)
                    {
                        file.Write(data, 0, block);
                    }
                    file.Flush(true);
                }
                result.SeqWriteMBps = length / Megabyte / clock.Elapsed.TotalSeconds;

                clock.Restart();
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, page, FileOptions.SequentialScan | noBuffering))
                {
                    // Reads until end of file. The rate is computed from the full file length, not
                    // from the byte counts returned.
                    while (file.Read(data, start, block) > 0)
                    {
                    }
                }
                result.SeqReadMBps = length / Megabyte / clock.Elapsed.TotalSeconds;

                Random random = new Random(13);
                long pages = length / page;
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, page, FileOptions.WriteThrough | FileOptions.RandomAccess | noBuffering))
                {
                    long count = 0;
                    clock.Restart();
                    while (clock.Elapsed.TotalSeconds < randomSecondsEach)
                    {
                        // Offsets are whole pages drawn from the file's page count, which is at
                        // least 256 for a 1 MiB file. Every I/O is therefore page-aligned, as
                        // unbuffered access needs.
                        file.Position = random.Next((int)pages) * (long)page;
                        file.Write(data, start, page);
                        // Flushing after each write makes every operation reach the device before
                        // the next one is counted.
                        file.Flush(true);
                        count++;
                    }
                    result.RandomWriteIOPS = count / clock.Elapsed.TotalSeconds;

                    count = 0;
                    clock.Restart();
                    while (clock.Elapsed.TotalSeconds < randomSecondsEach)
                    {
                        file.Position = random.Next((int)pages) * (long)page;
                        file.Read(data, start, page);
                        count++;
                    }
                    result.RandomReadIOPS = count / clock.Elapsed.TotalSeconds;
                }
                // IOPS times 4 KiB gives the random rates. MixedMBps is the plain mean of the four
                // rates; for example, 2000, 3000, 40 and 60 give 1275.
                result.RandomWriteMBps = result.RandomWriteIOPS * page / Megabyte;
                result.RandomReadMBps = result.RandomReadIOPS * page / Megabyte;
                result.MixedMBps = (result.SeqWriteMBps + result.SeqReadMBps + result.RandomWriteMBps + result.RandomReadMBps) / 4.0;
            }
            finally
            {
                // Runs even when a pass throws. A failed delete is ignored, so it does not replace
                // the original exception.
                pinned.Free();
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
