/*
 * Describes a folder and writes or reads its optional root id and its name in binary form; Id is
 * not part of that form.
 */
using System;
using System.IO;

namespace Entities
{
    public class AgentFolderInfo
    {
        public AgentFolderInfo()
        {
            Id = -1;
            RootId = null;
            Name = String.Empty;
        }
        public Int32 Id { get; set; }
        public Int32? RootId { get; set; }
        public string Name { get; set; }

        public void WriteToStream(BinaryWriter writer)
        {
            // The flag is true when RootId is null; only a present root id adds its four bytes
            // after the flag.
            writer.Write(!RootId.HasValue);
            if (RootId.HasValue)
            {
                writer.Write(RootId.Value);
            }
            writer.Write(Name);
        }

        /// <summary>
        /// Must mirror WriteToStream's order: flag, optional root id, then name.
        /// </summary>
        public void ReadFromStream(BinaryReader reader)
        {
            bool skip = reader.ReadBoolean();
            if (!skip)
            {
                RootId = reader.ReadInt32();
            }
            else
            {
                RootId = null;
            }
            Name = reader.ReadString();
        }
    }
}
