using DalneVia.Common;
using DalneVia.Helpers;
using AFAgentServiceCommon.Classes;
using Entities;
using System;
using System.Linq;

namespace DalneVia.Timers
{
  /// <summary>
  /// The heartbeat on ServerApi: a ping and the agent's pending counts every tick, security info
  /// when it changes, CPU usage and event counts every seventh tick.
  /// </summary>
  public class V2ActivityTimerService : TimerServiceBase
  {
    public ConfigFile ConfigFile { get; set; }

    protected override string LogProcessName
    {
      get { return "actv"; }
    }

    private AgentSecurityInfo oldSecurityInfo = new AgentSecurityInfo();
    private DateTime oldDateTime;
    private long oldNativeEventCount;
    private long oldEventCount;
    private long tickCounter;

    public override void Run(int timerInterval, bool imediatly)
    {
      base.Run(timerInterval, imediatly);

      oldDateTime = DateTime.Now;
      oldNativeEventCount = 0;
      oldEventCount = 0;
      tickCounter = 0;
    }

    /// <summary>
    /// Per-process event count is the sum over all folder counts recorded for that process.
    /// </summary>
    private AgentSendCpuUsageRequest CreateCpuUsageRequest()
    {
      AgentSendCpuUsageRequest request = new AgentSendCpuUsageRequest();
      request.SendDate = DateTime.Now;
      request.MinUsage = AgentGlobal.CPUCounter.MinCPUUsage;
      request.MaxUsage = AgentGlobal.CPUCounter.MaxCPUUsage;
      request.AvgUsage = AgentGlobal.CPUCounter.AvgCPUUsage;
      foreach (var process in AgentGlobal.ProcessCounts)
      {
        AgentSendCpuUsageProcess sendProcess = new AgentSendCpuUsageProcess();
        sendProcess.ProcessName = process.Key;
        sendProcess.EventCount = process.Value.Folders.Sum(f => f.Value);
        request.Processes.Add(sendProcess);
      }
      return request;
    }

    private void WriteEventCounts()
    {
      DateTime now = DateTime.Now;
      long nativeEventCount = AgentGlobal.NativeEventCount;
      long eventCount = AgentGlobal.EventCount;

      // Deltas are taken against the previous snapshot, so each report covers only the interval
      // since the last write.
      TimeSpan dt = now - oldDateTime;
      long dNativeEventCount = nativeEventCount - oldNativeEventCount;
      long dEventCount = eventCount - oldEventCount;

      AgentSendCpuUsageRequest cpuUsageReuest = null;
      // A zero interval would divide by zero in the per-second rates, so logging and the CPU
      // report are skipped; the snapshot is still advanced below.
      if (dt.TotalSeconds != 0)
      {
        // Example: 700 native events over 70 seconds logs "700(10/sec)"; the rate is truncated to
        // a whole number.
        AgentGlobal.Log.AddLine(String.Format("Driver Events: Interval: {0:hh\\:mm\\:ss}, Native count: {1}({3}/sec), Count: {2}({4}/sec)",
          dt.ToString(), dNativeEventCount, dEventCount, (long)(dNativeEventCount / dt.TotalSeconds), (long)(dEventCount / dt.TotalSeconds)), "main");
        foreach (var process in AgentGlobal.ProcessCounts.OrderByDescending(p => p.Value.Folders.Sum(f => f.Value)))
        {
          int count = 0;
          foreach (var folder in process.Value.Folders)
          {
            count += folder.Value;
          }
          AgentGlobal.Log.AddLine(String.Format("Process: {0}, Count: {1}", process.Key, count), "main");
        }
        AgentGlobal.Log.AddLine(String.Format("  MinCpu: {0}, MaxCpu: {1}, AvgCpu: {2}, MinMem: {3}, MaxMem: {4}, AvgMem: {5}",
          AgentGlobal.CPUCounter.MinCPUUsage.ToString("0.0"),
          AgentGlobal.CPUCounter.MaxCPUUsage.ToString("0.0"),
          AgentGlobal.CPUCounter.AvgCPUUsage.ToString("0.0"),
          UserHelper.FileSizeToString(AgentGlobal.CPUCounter.MinMemoryUsage),
          UserHelper.FileSizeToString(AgentGlobal.CPUCounter.MaxMemoryUsage),
          UserHelper.FileSizeToString(AgentGlobal.CPUCounter.AvgMemoryUsage)), "main");
        UserHelper.PrintFreeSpace();
        cpuUsageReuest = CreateCpuUsageRequest();
      }

      // The snapshot and counters are reset before sending, so a failing send does not make the
      // next interval cover this one again.
      oldDateTime = now;
      oldNativeEventCount = nativeEventCount;
      oldEventCount = eventCount;
      // Process counts and CPU stats start fresh for the next interval, so each report holds only
      // this interval's data.
      AgentGlobal.ProcessCounts.Clear();
      AgentGlobal.CPUCounter.Reset();

      if (cpuUsageReuest != null)
      {
        //Send cpu usage
        ServerApi.SendCpuUsageRequest(cpuUsageReuest);
      }
    }

    /// <summary>
    /// Returns false when either side is null, so a null result never compares equal and the first
    /// non-null result is always sent.
    /// </summary>
    public bool AgentSecurityInfoEquals(AgentSecurityInfo a, AgentSecurityInfo b)
    {
      if (a == null) return false;
      if (b == null) return false;

      return b.DeviceId == a.DeviceId
          && b.FIPSComplianceMode == a.FIPSComplianceMode
          && b.WindowsVersion == a.WindowsVersion
          && b.CNGVersion == a.CNGVersion
          && b.BCryptPrimitivesVersion == a.BCryptPrimitivesVersion
          && b.BCryptVersion == a.BCryptVersion
          && b.AlgorithmsUsed == a.AlgorithmsUsed
          && b.BitlockerStatus == a.BitlockerStatus;
    }

    protected override void InternalDo()
    {
      ServerApi.Ping();

      AgentSecurityInfo newSecurityInfo = FIPSHelper.GetSecurityInfo(ServerApi.DeviceId);
      // Security info is sent only when it changes; a null result is stored but not sent, so the
      // next non-null one is sent.
      if (!AgentSecurityInfoEquals(oldSecurityInfo, newSecurityInfo))
      {
        oldSecurityInfo = newSecurityInfo;
        if (newSecurityInfo != null)
        {
          AgentGlobal.Log.AddLine(String.Format("Sending security information for {0}, Windows version: {1}", ServerApi.DeviceId, newSecurityInfo.WindowsVersion), "main");
          ServerApi.SetSecuriryInfo(newSecurityInfo);
        }
      }

      #region Write event counts
      // The counter runs 1..6 and wraps to 0, so event counts are written on every seventh tick,
      // not every sixth.
      if (tickCounter < 6)
        tickCounter += 1;
      else
        tickCounter = 0;

      if (tickCounter == 6)
      {
        lock (AgentGlobal.ProcessCounts)
          WriteEventCounts();
      }
      #endregion

      ServerApi.SendProgressRequest(new AgentProgressRequest()
      {
        PendingCount = AgentGlobal.PersistentQueue.PendingCount,
        ContentPendingCount = AgentGlobal.ContentSearchQueue.PendingCount,
        EncryptPendingCount = AgentGlobal.EncryptionQueue.PendingCount
      });
    }
  }
}
