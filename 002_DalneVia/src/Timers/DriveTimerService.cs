/*
 * Periodically reads the drive list from the OnGetNetworkDrives handler and uploads drive metadata
 * only when the list differs from the one seen on the previous tick. Run clears the previous list,
 * so the first tick after each start always uploads.
 */
using DalneVia.Common;
using DalneVia.Helpers;
using TaldaLin;
using Entities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalneVia.Timers
{
  public class DriveTimerService : TimerServiceBase
  {
    protected override string LogProcessName
    {
      get { return "accs"; }
    }

    /// <summary>
    /// Sorted list from the previous tick, with names untrimmed; null until the first tick.
    /// </summary>
    List<AgentDriveInfo> oldDrives;
    public event Func<List<AgentDriveInfo>> OnGetNetworkDrives;


    public DriveTimerService()
    {
      OnGetNetworkDrives = null;
    }

    public override void Run(int timerInterval, bool imediatly)
    {
      oldDrives = null;
      base.Run(timerInterval, imediatly);
    }

    /// <summary>
    /// Positional comparison of name and drive type, which works because both lists are sorted by
    /// name. Changes to the volume label don't count as a difference.
    /// </summary>
    private bool CompareDriveList(List<AgentDriveInfo> drives1, List<AgentDriveInfo> drives2)
    {
      if (drives1.Count != drives2.Count)
        return false;

      for (int i = 0; i < drives1.Count; i++)
      {
        if (
          (drives1[i].Name != drives2[i].Name) ||
          (drives1[i].DriveType != drives2[i].DriveType)
          ) 
          return false;
      }

      return true;
    }

    protected override void InternalDo()
    {
      // Throws if no handler is subscribed; with several handlers, only the last one's list is
      // used.
      List<AgentDriveInfo> drives = OnGetNetworkDrives().OrderBy(d => d.Name).ToList();
      if ((oldDrives == null) || (!CompareDriveList(oldDrives, drives)))
      {
        //Send new drives
        List<AgentDriveInfo> UploadDrives = drives.Select(d => { var drive = new AgentDriveInfo(); drive.Name = d.Name.TrimEnd('\\'); drive.DriveType = d.DriveType; drive.VolumeLabel = d.VolumeLabel; return drive; }).ToList();
        UserHelper.UploadDrives(UploadDrives);
        AgentGlobal.Log.AddLine(String.Format("Drives metadata was updated for {0}", String.Join(", ", UploadDrives.Select(i => i.Name).ToArray())), "accs");
      }
      // Stored even when nothing was uploaded, so the next tick compares against the latest list.
      oldDrives = drives;
    }
  }
}
