/*
 * Describes one file and writes or reads it as a fixed-order binary record. WriteToStream and
 * ReadFromStream must visit fields in the same order, since the format carries no field names;
 * AgentFileListResponseMessage calls both for each file in its list. Strings use BinaryWriter's
 * length-prefixed form, and the optional checksum is preceded by a flag that is true when it is
 * absent.
 */
using System;
using System.IO;

namespace Entities
{
    public class AgentFileInfo : AgentBaseFileInfo
    {
        public AgentFileInfo()
        {
            // new Guid() yields Guid.Empty, not a freshly generated id.
            Id = new Guid();
            Name = String.Empty;
            AmazonFileId = String.Empty;
            AmazonVersion = String.Empty;
            FolderId = -1;
            CheckSumm = null;
            Deleted = false;
            WipeKey = false;
            IsReallyOnCloud = false;
            IsEncrypted = false;
        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string AmazonFileId { get; set; }
        public string AmazonVersion { get; set; }
        public Int32 FolderId { get; set; }
        public byte[] CheckSumm { get; set; }
        public bool Deleted { get; set; }
        public bool WipeKey { get; set; }
        public bool IsReallyOnCloud { get; set; }
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Name and the two storage strings must be non-null, as BinaryWriter.Write(string) throws
        /// on null.
        /// </summary>
        public void WriteToStream(BinaryWriter writer, bool withIsEncrypted)
        {
            // A Guid is always 16 bytes, which is why the reader takes exactly 16.
            writer.Write(Id.ToByteArray());
            writer.Write(Name);
            // ToBinary keeps the DateTime kind along with the ticks, so FromBinary restores both.
            writer.Write(LastModified.ToBinary());
            writer.Write(Size);
            writer.Write(AmazonFileId);
            writer.Write(AmazonVersion);
            writer.Write(FolderId);
            // The flag is true when the checksum is absent; a 20-byte checksum is written as
            // false, the int 20, then the 20 bytes.
            writer.Write(CheckSumm == null);
            if (CheckSumm != null)
            {
                writer.Write(CheckSumm.Length);
                writer.Write(CheckSumm);
            }
            writer.Write(Deleted);
            //Backward compatible 
            writer.Write(false);
            writer.Write(WipeKey);
            writer.Write(IsReallyOnCloud);
            // IsEncrypted is the last field and is written only when withIsEncrypted is true.
            if (withIsEncrypted) { writer.Write(IsEncrypted); }
        }

        /// <summary>
        /// Reads fields in exactly the order WriteToStream writes them; any change on one side
        /// needs the same change on the other.
        /// </summary>
        public void ReadFromStream(BinaryReader reader)
        {
            Id = new Guid(reader.ReadBytes(16));
            Name = reader.ReadString();
            LastModified = DateTime.FromBinary(reader.ReadInt64());
            Size = reader.ReadInt64();
            AmazonFileId = reader.ReadString();
            AmazonVersion = reader.ReadString();
            FolderId = reader.ReadInt32();
            bool skip = reader.ReadBoolean();
            if (!skip)
            {
                int count = reader.ReadInt32();
                CheckSumm = reader.ReadBytes(count);
            }
            else
            {
                CheckSumm = null;
            }
            Deleted = reader.ReadBoolean();
            reader.ReadBoolean(); //Backward compatible 
            WipeKey = reader.ReadBoolean();
            IsReallyOnCloud = reader.ReadBoolean();            
            IsEncrypted = reader.ReadBoolean();
        }
    }
}
