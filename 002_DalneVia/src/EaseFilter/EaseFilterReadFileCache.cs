/*
 * Keeps, per process id, up to five recent messages with distinct file names, and CheckFile looks
 * among them for an earlier message naming the same file elsewhere. Matching runs three passes
 * from strict to loose, and the first hit in queue order wins. The passes are: the same leaf name
 * in another directory; leaf names equal after RemoveNumber in another directory; and equal after
 * RemoveNumber in any directory as long as the full paths differ. Add, Delete and CheckFile all
 * lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalneVia.EaseFilter
{
    public class EaseFilterReadFileCache
    {
        /// <summary>
        /// One queue per process id, oldest message first.
        /// </summary>
        private Dictionary<UInt32, Queue<EaseFilterApi.MessageSendData>> items;

        public EaseFilterReadFileCache()
        {
            items = new Dictionary<UInt32, Queue<EaseFilterApi.MessageSendData>>();
        }

        public void Clear()
        {
            items.Clear();
        }

        public void Add(UInt32 processId, EaseFilterApi.MessageSendData message)
        {
            lock (this)
            {
                Queue<EaseFilterApi.MessageSendData> queue;
                if (!items.ContainsKey(processId))
                {
                    queue = new Queue<EaseFilterApi.MessageSendData>();
                    items.Add(processId, queue);
                }
                else
                {
                    queue = items[processId];
                }

                // An exact, case-sensitive repeat of a file name is ignored, and the existing
                // message keeps its place in the queue.
                foreach (EaseFilterApi.MessageSendData item in queue)
                {
                    if (item.FileName == message.FileName)
                    {
                        return;
                    }
                }

                // Caps the queue at five by dropping the oldest message before adding the new one.
                if (queue.Count >= 5)
                {
                    queue.Dequeue();
                }
                queue.Enqueue(message);
            }
        }

        public void Delete(UInt32 processId)
        {
            lock (this)
            {
                if (items.ContainsKey(processId))
                {
                    items.Remove(processId);
                }
            }
        }

        /// <summary>
        /// Removes the last " (...)" group that ends at the last ')', whatever it encloses. For
        /// example, "report (2).docx" and "report (final).docx" both become "report.docx". "a)" is
        /// left unchanged because it has no " (", and so is a name starting with ')'.
        /// </summary>
        private string RemoveNumber(string fileName)
        {
            const string left = " (";
            const string right = ")";
            int end = fileName.LastIndexOf(right);
            if (end > 0)
            {
                int begin = fileName.LastIndexOf(left, end);
                if (begin >= 0)
                {
                    return fileName.Remove(begin, end - begin + 1);
                }
            }
            return fileName;
        }

        private bool IsEqualFileName(string oldFileName, string newFileName)
        {
            return RemoveNumber(oldFileName) == RemoveNumber(newFileName);
        }

        public bool CheckFile(UInt32 processId, string fileName, ref EaseFilterApi.MessageSendData message)
        {
            // The new name is lowercased once and each stored name is lowercased as it is read, so
            // every comparison ignores case.
            fileName = fileName.ToLower();
            string name = Path.GetFileName(fileName);

            lock (this)
            {
                if (items.ContainsKey(processId))
                {
                    Queue<EaseFilterApi.MessageSendData> queue = items[processId];
                    foreach (EaseFilterApi.MessageSendData item in queue)
                    {
                        string oldFileName = item.FileName.ToLower();
                        if (Path.GetFileName(oldFileName) == name)
                        {
                            if (Path.GetDirectoryName(oldFileName) != Path.GetDirectoryName(fileName))
                            {
                                if (oldFileName != fileName)
                                {
                                    // message is overwritten only on a match; when false is
                                    // returned the caller's value is left as it was.
                                    message = item;
                                    return true;
                                }
                            }
                        }
                    }

                    foreach (EaseFilterApi.MessageSendData item in queue)
                    {
                        string oldFileName = item.FileName.ToLower();
                        string oldName = Path.GetFileName(oldFileName);
                        if (IsEqualFileName(oldName, name))
                        {
                            if (Path.GetDirectoryName(oldFileName) != Path.GetDirectoryName(fileName))
                            {
                                if (oldFileName != fileName)
                                {
                                    message = item;
                                    return true;
                                }
                            }
                        }
                    }

                    // Third pass allows the same directory, e.g. "c:\d\a (1).txt" matches a stored
                    // "c:\d\a.txt".
                    foreach (EaseFilterApi.MessageSendData item in queue)
                    {
                        string oldFileName = item.FileName.ToLower();
                        string oldName = Path.GetFileName(oldFileName);
                        if (IsEqualFileName(oldName, name))
                        {
                            if (oldFileName != fileName)
                            {
                                message = item;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
