/*
 * Response carrying a folder map and a file list, with a hand-written binary encoding for both.
 * ToByteArray runs WriteToStream over a memory stream, and FromByteArray feeds a byte array back
 * through ReadFromStream, which rebuilds the same structure. Each collection is preceded by a flag
 * that is true when it is null, then a count and its items, so null and empty collections come
 * back as different values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Entities
{
    public class AgentFileListResponseMessage : AgentResponseMessage
    {
        public AgentFileListResponseMessage()
        {
            Folders = null;
            Files = null;        
        }
        public Dictionary<Int32, AgentFolderInfo> Folders { get; set; }
        public List<AgentFileInfo> Files { get; set; }

        /// <summary>
        /// Layout: null flag, count, then key and folder record per folder; then null flag, count
        /// and one AgentFileInfo record per file. withIsEncrypted is passed unchanged to every file
        /// record.
        /// </summary>
        protected void WriteToStream(BinaryWriter writer, bool withIsEncrypted)
        {
            writer.Write(Folders == null);
            if (Folders != null)
            {
                writer.Write(Folders.Count);
                foreach (KeyValuePair<Int32, AgentFolderInfo> pair in Folders)
                {
                    // The key is written apart from the folder because
                    // AgentFolderInfo.WriteToStream does not write Id; after reading, each
                    // folder's Id stays -1 and the id lives only in the dictionary key.
                    writer.Write(pair.Key);
                    pair.Value.WriteToStream(writer);
                }
            }
            writer.Write(Files == null);
            if (Files != null)
            {
                writer.Write(Files.Count);
                foreach (AgentFileInfo file in Files)
                {
                    file.WriteToStream(writer, withIsEncrypted);
                }
            }
        }

        protected void ReadFromStream(BinaryReader reader)
        {
            bool skip = reader.ReadBoolean();
            if (!skip)
            {
                int count = reader.ReadInt32();
                Folders = new Dictionary<int, AgentFolderInfo>();
                for (int i = 0; i < count; i++)
                {
                    int key = reader.ReadInt32();
                    AgentFolderInfo folder = new AgentFolderInfo();
                    folder.ReadFromStream(reader);
                    // Dictionary.Add throws on a repeated key; keys written from a dictionary are
                    // already unique.
                    Folders.Add(key, folder);
                }
            }
            else
            {
                Folders = null;
            }
            skip = reader.ReadBoolean();
            if (!skip)
            {
                // Example: an empty Files list is written as false then 0, and reads back as an
                // empty list, not null.
                int count = reader.ReadInt32();
                Files = new List<AgentFileInfo>();
                for (int i = 0; i < count; i++)
                {
                    AgentFileInfo file = new AgentFileInfo();
                    file.ReadFromStream(reader);
                    Files.Add(file);
                }
            }
            else
            {
                Files = null;
            }
        }

        public byte[] ToByteArray(bool withIsEncrypted)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    WriteToStream(writer, withIsEncrypted);
                    // ToArray is taken inside the using blocks, before the writer and the stream
                    // are disposed.
                    return stream.ToArray();                
                }
            }
        }

        public void FromByteArray(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                stream.Seek(0, SeekOrigin.Begin);
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    ReadFromStream(reader);
                }            
            }
        }
    }
}
