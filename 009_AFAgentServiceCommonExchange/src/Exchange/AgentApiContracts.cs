using System;
using System.Collections.Generic;
using Entities;

namespace AFAgentServiceCommon.Exchange
{
    /// <summary>
    /// The agent's IPC API for the shell (ipc://local:9190/AgentDataApi); the fuller successor of
    /// TaldaLin.IAgentDataApi.
    /// </summary>
    public interface IAgentShellApi
    {
        int GetFileState(byte[] path, int sessionId);
        int GetAllowedDecryptCount();
        List<string> GetIgnoredPatterns();
        void DecryptForTime(string fileName, int seconds, int sessionId);
        void Ping();
        HashSet<string> GetFileTypes();
        string GetFileInfo(string fileName);
        void RescanFile(string fileName);
    }

    public interface IAgentControlApi
    {
        EngineState GetEngineState(string systemUserName);
        void SilentStopService();
        void UrlHistoryUpdate(string browser, uint sessionId, long time, string url);
    }

    public interface IAgentContentApi
    {
        List<AgentClassifier> GetFilters();
        List<AgentFileContentEntry> ScanFile(string fileName, List<AgentClassifier> filters, bool allResults,
            out EFileParseResult parseResult, out string brokenDescription, out long extractDuration,
            out int extractedTextSize);
    }

    /// <summary>
    /// The engine's state as the agent reports it to a control client.
    /// </summary>
    [Serializable]
    public class EngineState
    {
    }
}
