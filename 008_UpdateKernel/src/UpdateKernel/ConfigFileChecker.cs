/*
 * Keeps a list of XML config files in the application base directory loadable and backed up. Check
 * runs TestConfigFile on each name in order. A file that fails to load, including a missing one,
 * is replaced by its ".back" copy; that copy is first written from the constructor's default text
 * if it does not exist. A file that loads has its v2.0 supportedRuntime entries moved to the end
 * of the startup element, and is then backed up if it has no backup yet. The default text is the
 * only state held in memory; everything else lives in the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UpdateKernel
{
    public class ConfigFileChecker
    {
        /// <summary>
        /// Text written as the backup when a broken file has no backup yet; the same text serves
        /// every file name passed to Check.
        /// </summary>
        private string defaultConfig;

        public ConfigFileChecker(string defaultConfig)
        {
            this.defaultConfig = defaultConfig;
        }

        /// <summary>
        /// Looks only at the attribute it is given, so callers pass an element's first attribute.
        /// It matches when the attribute's local name is "version" in any case and its value
        /// contains "v2.0" in any case.
        /// </summary>
        private static bool IsV2Version(XAttribute attr)
        {
            return attr.Name != null && attr.Name.LocalName != null && attr.Name.LocalName.ToLower() == "version" && attr.Value != null && attr.Value.ToLower().Contains("v2.0");
        }

        /// <summary>
        /// Reorders rather than deletes: it moves each matching supportedRuntime element past its
        /// next sibling until none can move, and saves only if something moved. Trace [v2a, v2b,
        /// v4]: v2a is followed by v2b, so it stays; v2b moves after v4; the rescan then moves v2a
        /// after v4, giving [v4, v2a, v2b].
        /// </summary>
        private void RemoveConfigStartupNode(string fileName) 
        {
            string fullName = AppDomain.CurrentDomain.BaseDirectory + fileName;
            if (File.Exists(fullName))
            {
                XDocument doc = XDocument.Load(fullName);
                if (doc.Root != null)
                {
                    bool saveFile = false;
                    var startupNode = doc.Root.Element("startup");
                    if (startupNode != null)
                    {
                        bool ok;
                        // The foreach is left with break after each move because the element list
                        // has changed; the do loop then rescans from the first element.
                        do
                        {
                            ok = false;
                            foreach (var node in startupNode.Elements("supportedRuntime"))
                            {
                                if (IsV2Version(node.FirstAttribute))
                                {
                                    // The last sibling has nowhere to move, so it ends this scan.
                                    if (node.NextNode == null)
                                    {
                                        break;
                                    }
                                    // A matching element directly after this one is moved on its
                                    // own, so this one stays put.
                                    var next = node.NextNode as XElement;
                                    if (next != null && next.Name == node.Name && next.FirstAttribute != null && IsV2Version(next.FirstAttribute))
                                    {
                                        continue;
                                    }
                                    // Because the element still has a parent, AddAfterSelf inserts
                                    // a copy of it after the next sibling; removing the original
                                    // completes the swap.
                                    node.NextNode.AddAfterSelf(node);
                                    node.Remove();
                                    ok = true;
                                    saveFile = true;
                                    break;
                                }
                            }
                        } while (ok);
                    }

                    if (saveFile)
                    {
                        doc.Save(fullName);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from loading counts as a bad file, whether the file is missing or the XML
        /// is malformed.
        /// </summary>
        private bool ConfigFileOk(string fileName)
        {
            try
            {
                XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool HasBackupConfig(string fileName)
        {
            // Backups sit beside the file with ".back" appended to its name, e.g. app.config.back.
            return File.Exists(AppDomain.CurrentDomain.BaseDirectory + fileName + ".back");
        }

        private void ExtractFromResource(string fileName)
        {
            // CreateNew throws if the backup already exists; TestConfigFile calls this only after
            // HasBackupConfig has returned false.
            using (var fileStream = File.Open(AppDomain.CurrentDomain.BaseDirectory + fileName + ".back", FileMode.CreateNew))
            {
                byte[] config = System.Text.Encoding.UTF8.GetBytes(defaultConfig);
                fileStream.Write(config, 0, config.Length);
                fileStream.Flush();
            }
        }

        private void RestoreConfigFile(string fileName)
        {
            string destFile = AppDomain.CurrentDomain.BaseDirectory + fileName;
            File.Copy(destFile + ".back", destFile, true);
        }

        private void BackupConfigFile(string fileName)
        {
            string file = AppDomain.CurrentDomain.BaseDirectory + fileName;
            string backupFile = file + ".back";
            File.Copy(file, backupFile, true);
        }

        private void TestConfigFile(string fileName)
        {
            // Bad file: make sure a backup exists, then copy it over the file, so an unloadable
            // file ends up holding either its earlier backup or the default text.
            if (!ConfigFileOk(fileName))
            {
                if(!HasBackupConfig(fileName))
                {
                    //Extract default config file from resource!
                    ExtractFromResource(fileName);
                }

                RestoreConfigFile(fileName);
            }
            else 
            {
                // Good file: reorder first, then back up, so a first backup holds the reordered
                // content; an existing backup is not refreshed here.
                RemoveConfigStartupNode(fileName);
                if(!HasBackupConfig(fileName))
                {
                    BackupConfigFile(fileName);
                }
            }
        }

        public void Check(List<string> fileNames)
        {
            // Files are handled in list order; an IO exception on one propagates and leaves the
            // later files unchecked.
            foreach (string file in fileNames)
            {
                TestConfigFile(file);
            }
        }
    }
}
