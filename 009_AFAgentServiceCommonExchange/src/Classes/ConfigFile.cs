using System;
using System.IO;
using System.Security.Cryptography;
using Entities;
using Microsoft.Win32;

namespace AFAgentServiceCommon.Classes
{
    /// <summary>
    /// The agent's login configuration. Stored as a version, the entropy length (20), and a
    /// DPAPI LocalMachine-protected blob, in the registry (HKLM\SOFTWARE\Welravex, value
    /// ConfigFile) or, when the registry can't be written, in AFServiceConfig.dat beside the
    /// program. The updater service reads the same form back.
    /// </summary>
    [Serializable]
    public class ConfigFile
    {
        private const int Version = 5;
        private const int EntropyLength = 20;
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Welravex";
        private const string RegistryValue = "ConfigFile";

        public ConfigFile()
        {
            UserName = "";
            Password = "";
            AgentKey = "";
            // The agent signs in by key; only the sign-in manager's user-name mode clears it.
            UseAgentkey = true;
            ComputerId = Guid.NewGuid();
            DeviceName = Environment.MachineName;
            MacAddress = "";
            UninstallKey = "";
            PartnerKey = "";
            CustomerName = "";
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string AgentKey { get; set; }
        public bool UseAgentkey { get; set; }
        public Guid ComputerId { get; set; }
        public string DeviceName { get; set; }
        public string MacAddress { get; set; }
        public string UninstallKey { get; set; }
        public string PartnerKey { get; set; }
        public string CustomerName { get; set; }
        public ESubscriptionType SubscriptionType { get; set; }
        public bool IconHidden { get; set; }

        private static string FileName
        {
            get { return AppDomain.CurrentDomain.BaseDirectory + "AFServiceConfig.dat"; }
        }

        public void Save()
        {
            byte[] data;
            using (var blob = new MemoryStream())
            {
                using (var writer = new BinaryWriter(blob))
                {
                    writer.Write(UserName ?? "");
                    writer.Write(Password ?? "");
                    writer.Write(IconHidden);
                    writer.Write(ComputerId.ToByteArray());
                    writer.Write(DeviceName ?? "");
                    writer.Write(AgentKey ?? "");
                    writer.Write(UseAgentkey);
                    writer.Write(MacAddress ?? "");
                    writer.Write(UninstallKey ?? "");
                    writer.Write(PartnerKey ?? "");
                    writer.Write(CustomerName ?? "");
                    writer.Write((int)SubscriptionType);
                }
                byte[] protectedBlob = ProtectedData.Protect(blob.ToArray(), null, DataProtectionScope.LocalMachine);
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Version);
                    writer.Write(EntropyLength);
                    writer.Write(protectedBlob.Length);
                    writer.Write(protectedBlob);
                    writer.Flush();
                    data = stream.ToArray();
                }
            }
            try
            {
                Registry.SetValue(RegistryKey, RegistryValue, data, RegistryValueKind.Binary);
            }
            catch (Exception)
            {
                File.WriteAllBytes(FileName, data);
            }
        }

        public void Load()
        {
            byte[] data = null;
            try
            {
                data = Registry.GetValue(RegistryKey, RegistryValue, null) as byte[];
            }
            catch (Exception)
            {
            }
            if (data == null)
            {
                if (!File.Exists(FileName))
                    return;
                data = File.ReadAllBytes(FileName);
            }
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                int version = reader.ReadInt32();
                if (version != Version)
                    throw new Exception("Version of config file is unsupported");
                if (reader.ReadInt32() != EntropyLength)
                    throw new ApplicationException("Incorrect entropy length");
                byte[] protectedBlob = reader.ReadBytes(reader.ReadInt32());
                byte[] blob = ProtectedData.Unprotect(protectedBlob, null, DataProtectionScope.LocalMachine);
                using (var blobReader = new BinaryReader(new MemoryStream(blob)))
                {
                    UserName = blobReader.ReadString();
                    Password = blobReader.ReadString();
                    IconHidden = blobReader.ReadBoolean();
                    ComputerId = new Guid(blobReader.ReadBytes(16));
                    DeviceName = blobReader.ReadString();
                    AgentKey = blobReader.ReadString();
                    UseAgentkey = blobReader.ReadBoolean();
                    MacAddress = blobReader.ReadString();
                    UninstallKey = blobReader.ReadString();
                    PartnerKey = blobReader.ReadString();
                    CustomerName = blobReader.ReadString();
                    SubscriptionType = (ESubscriptionType)blobReader.ReadInt32();
                }
            }
        }
    }
}
