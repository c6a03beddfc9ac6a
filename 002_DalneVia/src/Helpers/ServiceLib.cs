/*
 * Wraps a native scanner service library called through P/Invoke. Settings are built into a
 * ServiceLibSettings object and serialized to JSON, both for the connectivity check and for
 * constructing the native service handle; later calls pass that handle back. Results and error
 * texts come back through string callbacks that write into local variables, which are read once
 * the native call returns. A non-zero native status becomes an exception carrying the library's
 * error text, except in TryConnect, which logs the text and returns false. Dispose releases the
 * native handle.
 */
using DalneVia.Common;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace DalneVia.Helpers
{
  class ServiceLib : IDisposable
  {
    /// <summary>
    /// Callback table, marshaled once into unmanaged memory in the constructor and passed to every
    /// Handle call.
    /// </summary>
    EventsFilterSearcher.CallBacks m_callbacks = new EventsFilterSearcher.CallBacks();

    /// <summary>
    /// Cdecl signature for native callbacks that each hand back one ANSI string. The context
    /// pointer supplied to the native calls is always zero here.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetStringCb(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)] string text);

    private IntPtr m_service, m_callbacksPtr;

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceConnect([MarshalAs(UnmanagedType.LPStr)]string settings);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceConstruct(out IntPtr service, [MarshalAs(UnmanagedType.LPStr)]string settings);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceDestruct(IntPtr service);

    /// <summary>
    /// Native functions return 0 on success; any other value is treated as failure.
    /// </summary>
    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceHandle(IntPtr service, IntPtr message, IntPtr callbacks, out UInt32 allowed);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceScanDir(IntPtr service, [MarshalAs(UnmanagedType.LPWStr)] string dir);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceGetState(IntPtr service, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] SetStringCb setInfo, [MarshalAs(UnmanagedType.FunctionPtr)] SetStringCb setChannels, [MarshalAs(UnmanagedType.FunctionPtr)] SetStringCb setRules);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern UInt32 ScannerServiceCalcFileHash(IntPtr service, [MarshalAs(UnmanagedType.LPWStr)] string filePath, IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] SetStringCb setHash);

    [DllImport("servicelib.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern void ScannerServiceGetError(IntPtr ctx, [MarshalAs(UnmanagedType.FunctionPtr)] SetStringCb setError);

    /// <summary>
    /// Fills in the connection and identity fields and the two product entries. Every other setting
    /// keeps its initializer default: empty strings, empty arrays or zero integers.
    /// </summary>
    private static ServiceLibSettings CreateServiceLibSettings(string deviceUUID, string serviceUrl, string userName, string password, string agentKey, bool useAgentkey, string[] disabledFolders)
    {
      ServiceLibSettings settings = new ServiceLibSettings();

      settings.ServerURL = serviceUrl;
      settings.ServerUser = userName;
      settings.ServerPassword = password;
      settings.DeviceUUID = deviceUUID;
      settings.InstallationKey = agentKey;
      settings.DisabledFolders = disabledFolders;
      settings.Products[0].Name = "Agent";
      settings.Products[0].NativeName = "AFAgentServiceTest";
      settings.Products[0].Version = "2.0.77.0";
      settings.Products[1].Name = "Agent";
      settings.Products[1].NativeName = "AFAgentService";
      settings.Products[1].Version = "2.0.77.0";

      return settings;
    }

    static public bool TryConnect(string deviceUUID, string serviceUrl, string userName, string password, string agentKey, bool useAgentkey, string[] disabledFolders)
    {
      // Only checks connectivity with the serialized settings; no service handle is created or
      // kept.
      if (ScannerServiceConnect(JsonConvert.SerializeObject(CreateServiceLibSettings(deviceUUID, serviceUrl, userName, password, agentKey, useAgentkey, disabledFolders))) != 0)
      {
        string error = "";
        // The lambda runs during the native call, so error holds the text once the call returns;
        // it stays empty if no callback is made.
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        AgentGlobal.Log.AddLine("TryConnect exception: " + error, "main");
        return false;
      }
      return true;
    }

    public class ServiceLibProduct
    {
      public string Name = "";
      public string Version = "";
      public string InstallPath = "";
      public string NativeName = "";
      public string LastFailedVersion = "";
    }

    public class ServiceLibSettings
    {
      public string Platform = "";
      public string ServerURL = "";
      public string ServerUser = "";
      public string ServerPassword = "";
      public string UpdaterServerURL = "";
      public string DeviceUUID = "";
      public string InstallationKey = "";
      public string InstallationUser = "";
      public string LogLevel = "";
      public string ScanRoot = "";
      public string[] StatisticsProcesses = new string[]{};
      public string[] SystemProcesses = new string[]{};
      public int FileMonitoringEnabled;
      public int ScanThreadCount;
      public int DelayScanTimeout;
      public int PollFiltersTimeout;
      public int StatisticsEnabled;
      public int StatisticsFileSize;
      public int StatisticsSendTimeout;
      public int DecryptOnly;
      /// <summary>
      /// Exactly two entries are preallocated because CreateServiceLibSettings writes indexes 0 and
      /// 1 directly.
      /// </summary>
      public ServiceLibProduct[] Products = new ServiceLibProduct[] {
        new ServiceLibProduct(),
        new ServiceLibProduct()
      };
      public string[] DisabledFolders = new string[] {};
    }

    public ServiceLib(string deviceUUID, string serviceUrl, string userName, string password, string agentKey, bool useAgentkey, string[] disabledFolders)
    {
      // serialize it and send it to native agent
      m_callbacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf(m_callbacks));
      // The structure is copied into unmanaged memory because the native handler receives a raw
      // pointer to it rather than a managed object.
      Marshal.StructureToPtr(m_callbacks, m_callbacksPtr, true);
      string settings = JsonConvert.SerializeObject(CreateServiceLibSettings(deviceUUID, serviceUrl, userName, password, agentKey, useAgentkey, disabledFolders));
      // On success m_service holds the native handle used by every later call.
      var res = ScannerServiceConstruct(out m_service, settings);

      if (res != 0)
      {
        string error = "";
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        if (error.Contains("")) {
          UserHelper.InvalidCredential = true;
        }
        // A construction failure surfaces as an exception, so no instance exists to dispose.
        throw new Exception(error);
      }
    }

    public void GetState(out string info, out string channels, out string rules)
    {
      string info_res = "";
      string channels_res = "";
      string rules_res = "";
      // Each delegate stays referenced by a local variable until the native call returns, which
      // keeps it alive while native code may invoke it.
      SetStringCb setInfo = (IntPtr ctx, string text) => { info_res = text; };
      SetStringCb setChannels = (IntPtr ctx, string text) => { channels_res = text; };
      SetStringCb setRules= (IntPtr ctx, string text) => { rules_res = text; };
      var res = ScannerServiceGetState(m_service, IntPtr.Zero, setInfo, setChannels, setRules);
      if (res != 0)
      {
        string error = "";
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        throw new Exception(error);
      }
      // Out values are set only after a successful call.
      info = info_res;
      channels = channels_res;
      rules = rules_res;
    }

    public byte[] CalcFileHash(string fileName)
    {
      string hash = "";
      SetStringCb setHash = (IntPtr ctx, string text) => { hash = text; };
      var res = ScannerServiceCalcFileHash(m_service, fileName, IntPtr.Zero, setHash);
      if (res != 0)
      {
        string error = "";
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        throw new Exception(error);
      }
      // The native side returns the hash as Base64 text, which is decoded here into raw bytes.
      return Convert.FromBase64String(hash);
    }

    public bool Handle(IntPtr message)
    {
      UInt32 allowed;
      var res = ScannerServiceHandle(m_service, message, m_callbacksPtr, out allowed);
      if (res != 0)
      {
        string error = "";
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        throw new Exception(error);
      }

      // Any non-zero allowed flag counts as permission.
      return allowed != 0;
    }

    public void ScanDir(string dir)
    {
      var res = ScannerServiceScanDir(m_service, dir);

      if (res != 0)
      {
        string error = "";
        ScannerServiceGetError(System.IntPtr.Zero, (IntPtr ctx, string text) => { error = text; });
        throw new Exception(error);
      }
    }

    public void Dispose()
    {
      // Releases the native service handle. Every method passes m_service, so the object shouldn't
      // be used after this.
      ScannerServiceDestruct(m_service);
    }
  }
}
