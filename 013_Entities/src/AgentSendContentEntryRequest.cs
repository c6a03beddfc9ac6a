/*
 * Two request shapes for sending content match results from an agent, each with a version, a
 * device id and packed Data bytes. AgentSendContentEntryRequest packs a list of
 * AgentSendContentEntry<Int32> into Data and unpacks Data into AgentSendContentEntry<Guid>
 * objects. The byte layout holds only the storage id, version and per-filter counts; file ids,
 * device, folder and parse result are not encoded, so decoded entries keep their constructor
 * defaults for those.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Entities
{
    public class AgentSendContentEntryOldRequest
    {
        /// <summary>
        /// Starts at Version 0, with ForFilter false, Data null and DeviceId -1.
        /// </summary>
        public AgentSendContentEntryOldRequest()
        {
            Version = 0;
            ForFilter = false;
            Data = null;
            DeviceId = -1;
        }

        public Int32 Version { get; set; }
        public Int32 DeviceId { get; set; }
        public bool ForFilter { get; set; }
        public byte[] Data { get; set; }
    }

    public class AgentSendContentEntryRequest
    {
        public AgentSendContentEntryRequest()
        {
            Version = 0;            
            Data = null;
            DeviceId = -1;
            Files = new List<AgentContentEntryFile>();
        }

        /// <summary>
        /// Layout: file count; per file the two strings and an entry count; per entry FilterId,
        /// EntryCount and UniqueEntryCount as Int32. This is the layout DecodeDataToEntries reads
        /// when Version is 2.
        /// </summary>
        public void EncodeDataFromEntries(List<AgentSendContentEntry<Int32>> entries)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(entries.Count);
                    foreach (AgentSendContentEntry<Int32> file in entries)
                    {
                        writer.Write(file.AmazonFileId);
                        writer.Write(file.AmazonVersion);
                        writer.Write(file.Entries.Count);
                        foreach (AgentFileContentEntry entry in file.Entries)
                        {
                            writer.Write(entry.FilterId);
                            writer.Write(entry.EntryCount);
                            writer.Write(entry.UniqueEntryCount);
                        }
                    }
                    // Data is replaced by the whole buffer, so any earlier content is lost.
                    Data = stream.ToArray();
                }
            }
        }

        /// <summary>
        /// A Version other than 1 or 2 throws before the list is cleared, leaving it untouched;
        /// past that check the list is cleared and refilled.
        /// </summary>
        public void DecodeDataToEntries(List<AgentSendContentEntry<Guid>> entries)
        {
            if (Version != 1 && Version != 2)
            {
                throw new Exception(
                    String.Format("Agent has sent AgentSendContentEntryRequest with unsupported version = {0}", Version));
            }
            entries.Clear();
            // Null Data makes the MemoryStream constructor throw.
            using (MemoryStream stream = new MemoryStream(Data))
            {
                stream.Seek(0, SeekOrigin.Begin);
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    Int32 entriesCount = reader.ReadInt32();
                    for (int i = 0; i < entriesCount; i++)
                    {
                        AgentSendContentEntry<Guid> file = new AgentSendContentEntry<Guid>();
                        file.AmazonFileId = reader.ReadString();
                        file.AmazonVersion = reader.ReadString();
                        int entryCount = reader.ReadInt32();
                        for (int j = 0; j < entryCount; j++)
                        {
                            AgentFileContentEntry entry = new AgentFileContentEntry();
                            entry.FilterId = reader.ReadInt32();
                            entry.EntryCount = reader.ReadInt32();
                            // Version 1 entries hold two Int32s and version 2 entries three; a
                            // version 1 entry is 8 bytes and leaves UniqueEntryCount at 0.
                            if (Version >= 2)
                            {
                                entry.UniqueEntryCount = reader.ReadInt32();
                            }
                            file.Entries.Add(entry);
                        }
                        entries.Add(file);
                    }
                }
            }
        }

        public Int32 Version { get; set; }
        public Int32 DeviceId { get; set; }
        
        public byte[] Data { get; set; }
        /// <summary>
        /// Files starts empty and is not touched by the encode or decode methods.
        /// </summary>
        public List<AgentContentEntryFile> Files { get; set; }
    }
}
