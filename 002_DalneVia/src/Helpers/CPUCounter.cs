using System;
using System.Diagnostics;
using System.Threading;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Samples this process's CPU load (percent of all cores) and working set on a timer, and keeps
    /// their minimum, maximum and average since the last Reset; all are 0 before the first sample.
    /// </summary>
    public class CPUCounter
    {
        private const int SampleInterval = 5000;

        private readonly object sync = new object();
        private readonly Timer timer;
        private DateTime lastTime;
        private TimeSpan lastProcessorTime;
        private int count;
        private double minCPU;
        private double maxCPU;
        private double sumCPU;
        private long minMemory;
        private long maxMemory;
        private double sumMemory;

        public CPUCounter()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                lastTime = DateTime.UtcNow;
                lastProcessorTime = process.TotalProcessorTime;
            }
            timer = new Timer(s => Sample(), null, SampleInterval, SampleInterval);
        }

        public double MinCPUUsage { get { lock (sync) return minCPU; } }

        public double MaxCPUUsage { get { lock (sync) return maxCPU; } }

        public double AvgCPUUsage { get { lock (sync) return count > 0 ? sumCPU / count : 0; } }

        public long MinMemoryUsage { get { lock (sync) return minMemory; } }

        public long MaxMemoryUsage { get { lock (sync) return maxMemory; } }

        public long AvgMemoryUsage { get { lock (sync) return count > 0 ? (long)(sumMemory / count) : 0; } }

        public void Reset()
        {
            lock (sync)
            {
                count = 0;
                minCPU = maxCPU = sumCPU = 0;
                minMemory = maxMemory = 0;
                sumMemory = 0;
            }
        }

        private void Sample()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    DateTime now = DateTime.UtcNow;
                    TimeSpan processorTime = process.TotalProcessorTime;
                    long memory = process.WorkingSet64;
                    lock (sync)
                    {
                        double elapsed = (now - lastTime).TotalMilliseconds * Environment.ProcessorCount;
                        if (elapsed <= 0)
                            return;
                        double cpu = (processorTime - lastProcessorTime).TotalMilliseconds * 100 / elapsed;
                        lastTime = now;
                        lastProcessorTime = processorTime;

                        minCPU = count == 0 ? cpu : Math.Min(minCPU, cpu);
                        maxCPU = count == 0 ? cpu : Math.Max(maxCPU, cpu);
                        minMemory = count == 0 ? memory : Math.Min(minMemory, memory);
                        maxMemory = count == 0 ? memory : Math.Max(maxMemory, memory);
                        sumCPU += cpu;
                        sumMemory += memory;
                        count++;
                    }
                }
            }
            catch
            {
                // A sample that cannot be read is skipped; the timer thread must not throw.
            }
        }
    }
}
