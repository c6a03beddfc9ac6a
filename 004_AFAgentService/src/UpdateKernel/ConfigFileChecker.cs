/*
 * Repairs and backs up .NET config files in the base directory. For each name, TestConfigFile
 * tries to parse the file as XML. An unreadable file is replaced from its ".back" copy, and that
 * copy is first written from the default config text if it is missing. A readable file has any
 * supportedRuntime entries naming v2.0 moved to the end of its startup section, and is saved only
 * if something moved. It then gets a ".back" copy if it has none. Because a backup is made only
 * once, later restores bring back the first good version seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace UpdateKernel
{
    public class ConfigFileChecker
    {
        private string defaultConfig;
        public ConfigFileChecker(string defaultConfig)
        {
            this.defaultConfig = defaultConfig;
        }

        /// <summary>
        /// Case-insensitive, e.g. version="v2.0.50727" matches. Callers pass FirstAttribute, so
        /// only an element's first attribute counts.
        /// </summary>
        private static bool IsV2Version(XAttribute attr)
        {
            return attr.Name != null && (attr.Name.LocalName != null && attr.Name.LocalName.ToLower() == "version") &&
                (attr.Value != null && attr.Value.ToLower().Contains("v2.0"));
        }

        // удаляет некорректные записи startup из файлов .config
        private void RemoveConfigStartupNode(string fileName)
        {
            var configFilePath = AppDomain.CurrentDomain.BaseDirectory + fileName;
            if (System.IO.File.Exists(configFilePath))
            {
                XDocument doc = XDocument.Load(configFilePath);
                if (doc.Root != null)
                {
                    bool fileCorrect = false;
                    var colStartup = doc.Root.Element("startup");
                    if (colStartup != null)
                    {
                        bool retry;
                        // Rescans after every move, because each move changes the sequence being
                        // enumerated. A v2.0 entry moves one node per pass, so one followed by
                        // three nodes needs three passes. Since the runtime uses the first listed
                        // version that is installed, the later versions end up preferred.
                        do
                        {
                            retry = false;
                            
                            var colRuntimes = colStartup.Elements("supportedRuntime");
                            foreach (var el in colRuntimes)
                            {
                                if (IsV2Version(el.FirstAttribute))
                                {
                                    if (el.NextNode == null)
                                    {
                                        // Already the last node, so there is nothing to move.
                                        break;
                                    }
                                    // A matching element directly after this one is moved on its
                                    // own, so this one stays put.
                                    var next = el.NextNode as XElement;
                                    if (next != null && next.Name == el.Name && next.FirstAttribute != null && IsV2Version(next.FirstAttribute))
                                    {
                                        // Skips a v2.0 entry that is directly followed by another
                                        // one. The later entry moves first, and this one follows
                                        // on the next pass.
                                        continue;
                                    }

                                    // Adding an element that already has a parent inserts a copy.
                                    // Removing the original then completes a one-place move down.
                                    el.NextNode.AddAfterSelf(el);
                                    el.Remove();
                                    retry = true;

                                    // Marks the document as changed so it gets saved.
                                    fileCorrect = true;

                                    break;
                                }
                            }
                        } while (retry);
                    }

                    if (fileCorrect)
                    {
                        doc.Save(configFilePath);
                    }
                }
            }
        }

        // возвращает признак правильности файла конфигурации
        private bool ConfigFileOk(string fileName)
        {
            try
            {
                // Only checks that the file is well-formed XML; its content is not validated.
                XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // возвращает признак наличия резервной копии для файла конфигурации
        private bool HasBackupConfig(string fileName)
        {
            return System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + fileName + ".back");
        }

        // создает резервную копию файла конфигурации из ресурса
        private void ExtractFromResource(string fileName)
        {
            // CreateNew throws if the backup already exists. The only caller runs this after
            // HasBackupConfig returned false.
            using (var stream = System.IO.File.Open(AppDomain.CurrentDomain.BaseDirectory + fileName + ".back", FileMode.CreateNew))
            {
                var conf = Encoding.UTF8.GetBytes(defaultConfig);
                stream.Write(conf, 0, conf.Length);
                stream.Flush();
            }
        }

        // восстановливает файл конфигурации из резервной копии
        private void RestoreConfigFile(string fileName)
        {
            var filePath = AppDomain.CurrentDomain.BaseDirectory + fileName;
            System.IO.File.Copy(filePath + ".back", filePath, true);
        }

        // создает резервную копию файла конфигурации
        private void BackupConfigFile(string fileName)
        {
            var filePath = AppDomain.CurrentDomain.BaseDirectory + fileName;
            var backupFilePath = filePath + ".back";
            System.IO.File.Copy(filePath, backupFilePath, true);
        }

        // проверяет правильность файла конфигурации. Если он не правильный, то восстановливает его из резервной копии.
        // Если резервная копия отсутствует, то создает её из ресурса и восстанавливает файл конфигурации.
        // Если файл конфигурации корректен, то очищает его от некорректных записей и создает резервную копию.
        private void TestConfigFile(string fileName)
        {
            if (!ConfigFileOk(fileName))
            {
                if (!HasBackupConfig(fileName))
                {
                    ExtractFromResource(fileName);
                }

                RestoreConfigFile(fileName);
            }
            else
            {
                // The reorder runs before the backup is taken, so a first backup holds the
                // corrected file.
                RemoveConfigStartupNode(fileName);

                if (!HasBackupConfig(fileName))
                {
                    BackupConfigFile(fileName);
                }
            }
        }

        /// <summary>
        /// Processes files in list order. An exception on one file stops the rest and propagates to
        /// the caller.
        /// </summary>
        public void Check(List<string> fileNames)
        {
            foreach (var file in fileNames)
            {
                TestConfigFile(file);
            }
        }
    }
}
