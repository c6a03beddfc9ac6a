using System;
using System.Collections.Generic;
using Entities.Encryption;

namespace DalneVia.Queues
{
    /// <summary>
    /// Encryption by policy: files matching the rules are encrypted in place. The file work goes
    /// through the delegates that the service kernel assigns.
    /// </summary>
    public class EncryptionQueue
    {
        public delegate bool OnIsFileEncryptedDelegate(string fileName, ref List<int> filters);
        public delegate IEncryptionFooter OnLoadFooterDelegate(string fileName);
        public delegate bool OnIsFileExistDelegate(string fileName);
        public delegate void OnDecryptFileDelegate(string fileName);
        public delegate void OnEncryptFileDelegate(string fileName, List<int> filters);
        public delegate void OnNotifyFileChangedDelegate(string fileName);
    }
}
