/*
 * Remoting contract for asking whether a file is encrypted, decrypting it for a time, and pinging.
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;

namespace TaldaLin
{
    public interface IAgentDataApi
    {
        bool IsFileEncrypted(string path, int sessionId);
        void DecryptForTime(string fileName, int seconds, int sessionId);
        void Ping();
    }
}
