/*
 * Declares the operations of an agent data service: encryption checks, timed decryption, ignored
 * patterns, file types, file info, rescans and a ping.
 */
using System.Collections.Generic;

namespace TaldaLin
{
    public interface IAgentDataApi
    {
        bool IsFileEncrypted(byte[] path, int sessionId);
        List<string> GetIgnoredPatterns();
        void DecryptForTime(string fileName, int seconds, int sessionId);
        void Ping();
        HashSet<string> GetFileTypes();
        string GetFileInfo(string fileName);
        void RescanFile(string fileName);
    }
}
