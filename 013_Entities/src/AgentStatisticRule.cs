/*
 * Holds statistic rules and folder permission data that pass between agent and server.
 * AgentFolderPermissionSet pairs a folder name and a root id with two lists of per-user rights and
 * writes them to a BinaryWriter field by field. AgentAllFolderPermissionsResponseMessage maps int
 * ids to such sets and turns the whole map into a byte array and back. Reading must follow the
 * exact field order of writing, because the stream holds no field names or markers. The other
 * classes are plain request and response shapes whose constructors set ids to -1, flags to false
 * and lists to empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Entities
{
    [DebuggerDisplay("Id={Id}, Name={Name}, Active={Active}")]
    public class AgentStatisticRule
    {
        /// <summary>
        /// A new rule is inactive, with id -1, action ChangeExtension, all channels and
        /// classifications included, a removable-device destination, and empty filter and channel
        /// lists.
        /// </summary>
        public AgentStatisticRule()
        {
            this.Id = -1;
            this.Name = "";
            this.Active = false;

            this.UserActionType = EUserActionType.ChangeExtension;
            this.ChannelsSelectionType = EIncludeType.All;
            this.DestinationDriveType = EDestinationDriveType.RemovableDevice;
            this.ClassificationSelectionType = EIncludeType.All;
            this.Prevent = false;
            this.UseSingPass = false;

            this.Filters = new List<AgentStatisticRuleFilter>();
            this.Channels = new List<AgentStatisticRuleChannel>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public Boolean Active { get; set; }

        public EUserActionType UserActionType { get; set; }
        public EIncludeType ChannelsSelectionType { get; set; }
        public EDestinationDriveType DestinationDriveType { get; set; }
        public EIncludeType ClassificationSelectionType { get; set; }
        public Boolean Prevent { get; set; }
        public Boolean UseSingPass { get; set; }

        public List<AgentStatisticRuleFilter> Filters { get; set; }
        public List<AgentStatisticRuleChannel> Channels { get; set; }
    }

    public class AgentStatisticRulesResponseMessage : AgentResponseMessage
    {
        /// <summary>
        /// The rule list starts empty, not null.
        /// </summary>
        public AgentStatisticRulesResponseMessage()
        {
            this.Rules = new List<AgentStatisticRule>();
        }

        public List<AgentStatisticRule> Rules { get; set; }
    }

    [DebuggerDisplay("TenantId={TenantId}, DeviceId={DeviceId}")]
    public class AgentAllFolderPermissionsRequest
    {
        /// <summary>
        /// Asks for all folder permissions of one tenant and device; both ids stay -1 until set.
        /// </summary>
        public AgentAllFolderPermissionsRequest()
        {
            this.TenantId = -1;
            this.DeviceId = -1;
        }

        public Int32 TenantId { get; set; }
        public Int32 DeviceId { get; set; }
    }

    [DebuggerDisplay("UserName={UserName}, FullControlEnabled={FullControlEnabled}, ChangeEnabled={ChangeEnabled}, ReadEnabled={ReadEnabled}")]
    public class AgentFolderPermission
    {
        /// <summary>
        /// One user's rights on a folder, held as three flags; a new entry has an empty user name
        /// and every flag false.
        /// </summary>
        public AgentFolderPermission()
        {
            UserName = "";
            this.FullControlEnabled = false;
            this.ChangeEnabled = false;
            this.ReadEnabled = false;
        }

        /// <summary>
        /// Returns a new object with the same user name and the same three flags, so changing the
        /// copy leaves this entry as it is.
        /// </summary>
        public AgentFolderPermission CreateDublicate()
        {
            return new AgentFolderPermission()
            {
                UserName = this.UserName,
                ReadEnabled = this.ReadEnabled,
                ChangeEnabled = this.ChangeEnabled,
                FullControlEnabled = this.FullControlEnabled
            };
        }

        public string UserName { get; set; }
        public Boolean FullControlEnabled { get; set; }
        public Boolean ChangeEnabled { get; set; }
        public Boolean ReadEnabled { get; set; }
    }

    [DebuggerDisplay("UserName={UserName}")]
    public class AgentFolderSecurity
    {
        /// <summary>
        /// A user's entry with an allow flag and seven right flags, all false on a new instance.
        /// </summary>
        public AgentFolderSecurity()
        {
            UserName = "";
            this.Allow = false;
            this.FullAccessEnabled = false;
            this.ChangeEnabled = false;
            this.ReadAndExecuteEnabled = false;
            this.FolderContentEnabled = false;
            this.ReadEnabled = false;
            this.WriteEnabled = false;
            this.SpecialEnabled = false;
        }

        /// <summary>
        /// Copies the user name, the allow flag and all seven right flags into a new object.
        /// </summary>
        public AgentFolderSecurity CreateDublicate()
        {
            return new AgentFolderSecurity()
            {
                UserName = this.UserName,
                Allow = this.Allow,
                FullAccessEnabled = this.FullAccessEnabled,
                ChangeEnabled = this.ChangeEnabled,
                ReadAndExecuteEnabled = this.ReadAndExecuteEnabled,
                FolderContentEnabled = this.FolderContentEnabled,
                ReadEnabled = this.ReadEnabled,
                WriteEnabled = this.WriteEnabled,
                SpecialEnabled = this.SpecialEnabled
            };
        }

        public string UserName { get; set; }
        public Boolean Allow { get; set; }
        public Boolean FullAccessEnabled { get; set; }
        public Boolean ChangeEnabled { get; set; }
        public Boolean ReadAndExecuteEnabled { get; set; }
        public Boolean FolderContentEnabled { get; set; }
        public Boolean ReadEnabled { get; set; }
        public Boolean WriteEnabled { get; set; }
        public Boolean SpecialEnabled { get; set; }
    }

    [DebuggerDisplay("FolderName={FolderName}, RootId={RootId}, Deleted={Deleted}")]
    public class AgentFolderPermissionSet
    {
        /// <summary>
        /// A new set has an empty folder name, RootId -1, null FolderNameParts, and empty
        /// permission and security lists.
        /// </summary>
        public AgentFolderPermissionSet()
        {
            FolderName = "";
            this.RootId = -1;
            this.Deleted = false;
            this.FolderNameParts = null;
            this.Permissions = new List<AgentFolderPermission>();
            this.Securities = new List<AgentFolderSecurity>();
        }

        /// <summary>
        /// Writes the folder name and the root id, then the permission count followed by each
        /// permission's name and three flags, then the security count followed by each security's
        /// name and eight flags. Deleted and FolderNameParts are not written. Strings are written
        /// length-prefixed, ints as four bytes and flags as one byte each. So a folder named A with
        /// one permission for user B and no securities takes 2+4+4+2+3+4 = 19 bytes. FolderName,
        /// every user name and both lists must be non-null.
        /// </summary>
        public void WriteToStream(BinaryWriter writer)
        {
            writer.Write(this.FolderName);
            writer.Write(this.RootId);

            // The count comes before the entries so the reader knows how many entries to read.
            writer.Write(this.Permissions.Count);
            foreach (var permission in this.Permissions)
            {
                writer.Write(permission.UserName);
                writer.Write(permission.FullControlEnabled);
                writer.Write(permission.ChangeEnabled);
                writer.Write(permission.ReadEnabled);
            }

            writer.Write(this.Securities.Count);
            foreach (var security in this.Securities)
            {
                writer.Write(security.UserName);
                writer.Write(security.Allow);
                writer.Write(security.FullAccessEnabled);
                writer.Write(security.ChangeEnabled);
                writer.Write(security.ReadAndExecuteEnabled);
                writer.Write(security.FolderContentEnabled);
                writer.Write(security.ReadEnabled);
                writer.Write(security.WriteEnabled);
                writer.Write(security.SpecialEnabled);
            }
        }

        /// <summary>
        /// Reads back the layout WriteToStream produces, in the same order; a change to one method
        /// must be mirrored in the other, or every field after the change is misread. Both lists
        /// are replaced with new ones. Deleted and FolderNameParts keep whatever values they
        /// already had.
        /// </summary>
        public void ReadFromStream(BinaryReader reader)
        {
            this.FolderName = reader.ReadString();
            this.RootId = reader.ReadInt32();

            // A count of zero leaves the list empty; a stream that ends early makes the reader
            // throw EndOfStreamException.
            int count = reader.ReadInt32();
            this.Permissions = new List<AgentFolderPermission>();
            for (int i = 0; i < count; ++i)
            {
                var permission = new AgentFolderPermission();
                permission.UserName = reader.ReadString();
                permission.FullControlEnabled = reader.ReadBoolean();
                permission.ChangeEnabled = reader.ReadBoolean();
                permission.ReadEnabled = reader.ReadBoolean();
                this.Permissions.Add(permission);
            }

            count = reader.ReadInt32();
            this.Securities = new List<AgentFolderSecurity>();
            for (int i = 0; i < count; ++i)
            {
                var security = new AgentFolderSecurity();
                security.UserName = reader.ReadString();
                security.Allow = reader.ReadBoolean();
                security.FullAccessEnabled = reader.ReadBoolean();
                security.ChangeEnabled = reader.ReadBoolean();
                security.ReadAndExecuteEnabled = reader.ReadBoolean();
                security.FolderContentEnabled = reader.ReadBoolean();
                security.ReadEnabled = reader.ReadBoolean();
                security.WriteEnabled = reader.ReadBoolean();
                security.SpecialEnabled = reader.ReadBoolean();
                this.Securities.Add(security);
            }
        }

        public string FolderName { get; set; }
        public Int32 RootId { get; set; }
        public Boolean Deleted { get; set; }
        public List<string> FolderNameParts { get; set; }

        public List<AgentFolderPermission> Permissions { get; set; }
        public List<AgentFolderSecurity> Securities { get; set; }
    }

    public class AgentAllFolderPermissionsResponseMessage : AgentResponseMessage
    {
        /// <summary>
        /// Folders starts as an empty dictionary; it may also be set to null, which the byte form
        /// records separately.
        /// </summary>
        public AgentAllFolderPermissionsResponseMessage()
        {
            this.Folders = new Dictionary<int, AgentFolderPermissionSet>();
        }

        /// <summary>
        /// Writes a leading flag that is true when Folders is null, and writes nothing more in that
        /// case. Otherwise it writes the entry count and, for each entry, its int key followed by
        /// the set. A null map therefore takes one byte and an empty map five.
        /// </summary>
        protected void WriteToStream(BinaryWriter writer)
        {
            var isNull = this.Folders == null;
            writer.Write(isNull);

            if (isNull == false)
            {
                writer.Write(this.Folders.Count);
                foreach (var pair in this.Folders)
                {
                    writer.Write(pair.Key);
                    pair.Value.WriteToStream(writer);
                }
            }
        }

        /// <summary>
        /// Mirrors WriteToStream: a true flag sets Folders to null; otherwise a new dictionary is
        /// filled in stream order. A repeated key in the data makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        protected void ReadFromStream(BinaryReader reader)
        {
            var isNull = reader.ReadBoolean();
            if (isNull == false)
            {
                var count = reader.ReadInt32();
                this.Folders = new Dictionary<int, AgentFolderPermissionSet>();

                for (int i = 0; i < count; ++i)
                {
                    var item = new AgentFolderPermissionSet();

                    // The key is read before the set because WriteToStream writes it first.
                    var id = reader.ReadInt32();
                    item.ReadFromStream(reader);

                    this.Folders.Add(id, item);
                }
            }
            else
            {
                this.Folders = null;
            }
        }

        /// <summary>
        /// Serializes the map into a fresh memory stream and returns a copy of the written bytes;
        /// FromByteArray reverses this.
        /// </summary>
        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    this.WriteToStream(writer);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Replaces Folders with what the bytes hold, reading from the first byte; the data must
        /// come from ToByteArray or follow its layout exactly.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                stream.Seek(0, SeekOrigin.Begin);

                using (var reader = new BinaryReader(stream))
                {
                    this.ReadFromStream(reader);
                }
            }
        }

        public Dictionary<int, AgentFolderPermissionSet> Folders { get; set; }
    }

    [DebuggerDisplay("TenantId={TenantId}, DeviceId={DeviceId}")]
    public class AgentSendFolderPermissionsRequest
    {
        /// <summary>
        /// Sends a device's folder permission sets for a tenant; both ids start at -1 and the
        /// folder list starts empty.
        /// </summary>
        public AgentSendFolderPermissionsRequest()
        {
            this.TenantId = -1;
            this.DeviceId = -1;
            this.Folders = new List<AgentFolderPermissionSet>();
        }

        public Int32 TenantId { get; set; }
        public Int32 DeviceId { get; set; }
        public List<AgentFolderPermissionSet> Folders { get; set; }
    }
}
