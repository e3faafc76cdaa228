/*
 * Turns one finished burn-in run into a JSON result object and writes it to disk. Build reads the
 * worker's totals, the per-interval samples and one last probe reading, then reduces the samples
 * to temperature, clock and battery summaries alongside a full per-sample table. Save must run
 * after Build, because it names the file from the ComputerName key that Build stores. Save then
 * adds the written path back into the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PcCheck
{
    // Assembles and saves the result of one burn-in run.
    public static class BurnInResult
    {
        /// <summary>
        /// Written as the first key of every result built here.
        /// </summary>
        public const string ResultVersion = "burnin-1.0";

        public static JsonObject Build(BurnInWorker worker, List<BurnInSample> samples, TemperatureProbe probe,
            string startedAt, string stoppedReason, string mode, double nominalMHz)
        {
            CpuInfo cpu = SystemInfo.GetCpu();
            // Samples without a value are dropped but order is kept, so StartC and EndC are the
            // first and last readings that have a value, not necessarily the first and last
            // samples.
            List<double> temps = samples.Where(s => s.TemperatureC.HasValue).Select(s => s.TemperatureC.Value).ToList();
            List<double> clocks = samples.Where(s => s.ClockMHz.HasValue).Select(s => s.ClockMHz.Value).ToList();

            // Only samples that report a battery level count here, and the Battery section's
            // Available, start and end fields come from this list.
            List<BurnInSample> onBattery = samples.Where(s => s.BatteryPercent.HasValue).ToList();
            double? drain = null;
            if (onBattery.Count >= 2)
            {
                BurnInSample first = onBattery[0], last = onBattery[onBattery.Count - 1];
                double hours = (last.Seconds - first.Seconds) / 3600.0;
                // Drain is only reported when the readings span more than 0.01 hours (36 seconds)
                // and both end samples are explicitly off mains; a null OnMains also blocks it.
                if (hours > 0.01 && first.OnMains == false && last.OnMains == false)
                {
                    // For example, 80% falling to 70% over 0.5 hours gives (80 - 70) / 0.5 = 20.0
                    // percent per hour.
                    drain = Math.Round((first.BatteryPercent.Value - last.BatteryPercent.Value) / hours, 1);
                }
            }

            TemperatureSample final = null;
            // A failing probe is ignored and leaves final null, so the sensor fields become null.
            try { final = probe.Sample(); } catch (Exception) { }

            List<object> sampleRows = new List<object>();
            foreach (BurnInSample sample in samples)
            {
                // Every sample becomes one row, and missing readings stay null rather than being
                // dropped.
                sampleRows.Add(new JsonObject()
                    .Add("Seconds", Math.Round(sample.Seconds, 1))
                    .Add("TemperatureC", sample.TemperatureC)
                    .Add("BatteryPercent", sample.BatteryPercent)
                    .Add("OnMains", sample.OnMains)
                    .Add("HashMBps", Math.Round(sample.HashMBps, 1))
                    .Add("ClockMHz", sample.ClockMHz));
            }

            // Source is the final reading's source when there is one, null if readings exist
            // without it, and the probe's unavailable reason when no temperature was ever read.
            return new JsonObject()
                .Add("ResultVersion", ResultVersion)
                .Add("Timestamp", SystemInfo.Timestamp())
                .Add("StartedAt", startedAt)
                .Add("ComputerName", SystemInfo.ComputerName)
                .Add("CpuModel", cpu.Model)
                .Add("CpuCores", cpu.Cores)
                .Add("CpuLogicalProcessors", cpu.LogicalProcessors)
                .Add("Mode", mode)
                .Add("Threads", worker.Threads)
                .Add("DurationSeconds", Math.Round(worker.Elapsed.TotalSeconds, 1))
                .Add("StopReason", stoppedReason)
                .Add("AverageHashMBps", Math.Round(worker.AverageMBps, 1))
                .Add("Temperature", new JsonObject()
                    .Add("Available", temps.Count > 0)
                    .Add("Source", final != null ? final.Source : (temps.Count > 0 ? null : probe.UnavailableReason))
                    .Add("SensorName", final != null ? final.SensorName : null)
                    .Add("CpuSpecific", final != null ? (object)final.CpuSpecific : null)
                    .Add("StartC", temps.Count > 0 ? (object)temps[0] : null)
                    .Add("PeakC", temps.Count > 0 ? (object)temps.Max() : null)
                    .Add("EndC", temps.Count > 0 ? (object)temps[temps.Count - 1] : null)
                    .Add("AverageC", temps.Count > 0 ? (object)Math.Round(temps.Average(), 1) : null)
                    .Add("SampleCount", temps.Count))
                .Add("Clock", new JsonObject()
                    .Add("Available", clocks.Count > 0)
                    .Add("NominalMHz", nominalMHz > 0 ? (object)Math.Round(nominalMHz, 0) : null)
                    .Add("MinMHz", clocks.Count > 0 ? (object)clocks.Min() : null)
                    .Add("MaxMHz", clocks.Count > 0 ? (object)clocks.Max() : null)
                    .Add("AverageMHz", clocks.Count > 0 ? (object)Math.Round(clocks.Average(), 0) : null))
                .Add("Battery", new JsonObject()
                    .Add("Available", onBattery.Count > 0)
                    .Add("StartPercent", onBattery.Count > 0 ? onBattery[0].BatteryPercent : null)
                    .Add("EndPercent", onBattery.Count > 0 ? onBattery[onBattery.Count - 1].BatteryPercent : null)
                    .Add("OnMainsAtStart", onBattery.Count > 0 ? onBattery[0].OnMains : null)
                    .Add("OnMainsAtEnd", onBattery.Count > 0 ? onBattery[onBattery.Count - 1].OnMains : null)
                    .Add("DrainPercentPerHour", drain))
                .Add("SampleIntervalSeconds", samples.Count >= 2 ? Math.Round(samples[1].Seconds - samples[0].Seconds, 1) : 0)
                .Add("Samples", sampleRows)
                .Add("ToolName", SystemInfo.ToolName)
                .Add("ToolVersion", SystemInfo.ToolVersion);
        }

        public static string Save(JsonObject result, string directory)
        {
            // The file name combines the result's computer name with a file timestamp and ends in
            // -burnin-<timestamp>.json.
            string file = SystemInfo.SafeComputerName((string)result.Get("ComputerName")) + "-burnin-" + ResultStore.FileTimestamp() + ".json";
            string path = ResultStore.Save(directory, file, result);
            // The path is added to the in-memory object only after ResultStore.Save has returned.
            result.Add("ResultJsonPath", path);
            return path;
        }
    }
}
