/*
 * Summary of server processes built from per-process metric dictionaries and sent as bounded JSON.
 * Row maps metrics into a row, and Add merges rows that share a process identity. Serialize drops
 * trailing rows until the JSON fits, and Decode enforces the same limits when reading. Omitted
 * counts the rows dropped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace forever.RuntimeSupport {
    public sealed class ServerProcessRow {
        public string Kind = "";
        public long Instance;
        public long Node;
        public int Pid, LogicalProcessors, Services, Workers, BusyWorkers, Units, Queue;
        public double? CpuPercent, WorkingSetBytes, PrivateBytes, ManagedBytes;
        public double SampleAgeSeconds, IntervalSeconds, WorkloadAgeSeconds;
        public bool Connected;
    }

    public sealed class ServerProcessSnapshot {
        public const int MaxRows = 128, MaxJsonBytes = 48 * 1024;
        public List<ServerProcessRow> Rows = new List<ServerProcessRow>();
        public int Omitted;

        public static ServerProcessRow Row(
            string kind, IReadOnlyDictionary<string, double> metrics) {
            // A metric that is missing, NaN or infinite becomes null. Nullable fields keep that
            // null, while the others fall back to 0 and are truncated by the integer casts.
            double? Value(string key) {
                double value;
                return metrics.TryGetValue(key, out value)
                    && !double.IsNaN(value) && !double.IsInfinity(value) ? value : (double?)null;
            }
            return new ServerProcessRow {
                Kind = kind,
                Instance = (long)(Value("process_instance") ?? 0),
                Node = (long)(Value("process_node") ?? 0),
                Pid = (int)(Value("process_pid") ?? 0),
                LogicalProcessors = (int)(Value("process_cpus") ?? 0),
                CpuPercent = Value("process_cpu_percent"),
                WorkingSetBytes = Value("process_rss_bytes"),
                PrivateBytes = Value("process_private_bytes"),
                ManagedBytes = Value("process_managed_bytes"),
                IntervalSeconds = Value("process_interval_s") ?? 0,
                SampleAgeSeconds = Value("process_sample_age_s") ?? 0,
                WorkloadAgeSeconds = Value("process_sample_age_s") ?? 0,
                Workers = (int)(Value("workers") ?? 0),
                BusyWorkers = (int)(Value("busy_workers") ?? 0),
                Units = (int)(Value("units") ?? 0),
                Queue = (int)(Value("queue") ?? 0),
                Services = 1,
                Connected = true
            };
        }

        public void Add(ServerProcessRow row) {
            // Rows with Instance 0 are never merged. Others merge only when both Instance and Node
            // match.
            var existing = row.Instance == 0 ? null : Rows.Find(
                p => p.Instance == row.Instance && p.Node == row.Node);
            if (existing != null) {
                // Counts are summed, while the workload age keeps the older value, the maximum.
                existing.Services += row.Services; existing.Workers += row.Workers;
                existing.BusyWorkers += row.BusyWorkers; existing.Units += row.Units;
                existing.Queue += row.Queue;
                existing.WorkloadAgeSeconds = Math.Max(
                    existing.WorkloadAgeSeconds, row.WorkloadAgeSeconds);
            } else if (Rows.Count < MaxRows) Rows.Add(row); else Omitted++;
        }

        public string Serialize() {
            // Rows is a public list and may have grown past MaxRows, so it is trimmed first.
            while (Rows.Count > MaxRows) { Rows.RemoveAt(Rows.Count - 1); Omitted++; }
            const Formatting style = Formatting.None;
            var json = JsonConvert.SerializeObject(this, style);
            // Each pass drops the last row, counts it in Omitted and re-serializes, until the
            // UTF-8 size is at most 49152 bytes or no rows are left.
            while (System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes
                   && Rows.Count > 0) {
                Rows.RemoveAt(Rows.Count - 1); Omitted++;
                json = JsonConvert.SerializeObject(this, style);
            }
            return json;
        }

        public static ServerProcessSnapshot Decode(string json) {
            // The size is checked before parsing so oversized input is never deserialized.
            // MaxDepth limits how deeply the JSON may nest.
            if (json == null || System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
                throw new ArgumentException("Process snapshot too large.");
            var settings = new JsonSerializerSettings { MaxDepth = 8 };
            var result = JsonConvert.DeserializeObject<ServerProcessSnapshot>(json, settings)
                ?? throw new ArgumentException("Missing process snapshot.");
            if (result.Rows == null || result.Rows.Count > MaxRows)
                throw new ArgumentException("Too many process rows.");
            return result;
        }
    }
}
