/*
 * Caches file information under a key of folder and file name, both lowercased, so lookups ignore
 * case. Each folder path gets a generated Guid stored in both directions, so a key can be turned
 * back into its folder text. A third index groups keys that share a lowercased file name across
 * folders. Update, Delete and FindByName split a full path the same way and build a fresh key for
 * lookups, so they rely on the key type's own equality.
 */
using System;
using System.Linq;

namespace DalneVia.EaseFilter
{
	public class EaseFilterFileCache
	{
		/// <summary>
		/// Lowercased folder path to its Guid; an entry stays after its last file is deleted, so a
		/// folder keeps its Guid until Clear.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, System.Guid> folderDictionary = null;
		public System.Collections.Generic.Dictionary<System.Guid, string> folderIdDictionary = null;
		public System.Collections.Generic.Dictionary<EaseFilterFileCacheKey, EaseFilterFileInfo> fileDictionary = null;
        /// <summary>
        /// Lowercased file name to every cached key with that name in any folder; Delete drops a
        /// name once its set is empty.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<EaseFilterFileCacheKey>> sameNameDictionary = null;

		public EaseFilterFileCache()
		{
			folderDictionary = new System.Collections.Generic.Dictionary<string, System.Guid>();
			folderIdDictionary = new System.Collections.Generic.Dictionary<System.Guid, string>();
			fileDictionary = new System.Collections.Generic.Dictionary<EaseFilterFileCacheKey, EaseFilterFileInfo>();
            sameNameDictionary = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<EaseFilterFileCacheKey>>();
		}

		public void Clear()
		{
			folderDictionary.Clear();
			fileDictionary.Clear();
            sameNameDictionary.Clear();
		}

		/// <summary>
		/// Stores or replaces the info for a full path and sets info.Name to the name part in its
		/// original case. Example: "C:\Docs\Report.DOCX" registers folder key "c:\docs", keeps
		/// "C:\Docs" in folderIdDictionary and uses file key name "report.docx"; a later Update for
		/// "c:\DOCS\report.docx" reuses that Guid and replaces the entry.
		/// </summary>
		public void Update(string fileName, EaseFilterFileInfo info)
		{
            string folderName = System.IO.Path.GetDirectoryName(fileName);
			string folderKey = folderName.ToLower();

			System.Guid folderGUID;
            if (!folderDictionary.ContainsKey(folderKey))
			{
				folderGUID = System.Guid.NewGuid();
				folderDictionary.Add(folderKey, folderGUID);
				folderIdDictionary.Add(folderGUID, folderName);
			}
			else
			{
				folderGUID = folderDictionary[folderKey];
			}

            string namePart = System.IO.Path.GetFileName(fileName);

            info.Name = namePart;
            EaseFilterFileCacheKey fileKey = new EaseFilterFileCacheKey() { FolderId = folderGUID, FileName = namePart.ToLower() };
            if (fileDictionary.ContainsKey(fileKey))
			{
				fileDictionary[fileKey] = info;
			}
			else
            {
                fileDictionary.Add(fileKey, info);
            }

            System.Collections.Generic.HashSet<EaseFilterFileCacheKey> names;
            if (!sameNameDictionary.ContainsKey(fileKey.FileName))
            {
                names = new System.Collections.Generic.HashSet<EaseFilterFileCacheKey>();
                sameNameDictionary.Add(fileKey.FileName, names);
            }
            else
            {
                names = sameNameDictionary[fileKey.FileName];
            }
            names.Add(fileKey);
		}

		/// <summary>
		/// Does nothing when the folder or the file is unknown; folder mappings are kept even when
		/// the folder's last file goes.
		/// </summary>
		public void Delete(string fileName)
		{
            string folderKey = System.IO.Path.GetDirectoryName(fileName).ToLower();
			if (folderDictionary.ContainsKey(folderKey))
			{
				EaseFilterFileCacheKey fileKey = new EaseFilterFileCacheKey() { FolderId = folderDictionary[folderKey], FileName = System.IO.Path.GetFileName(fileName).ToLower() };
				if (fileDictionary.ContainsKey(fileKey))
				{
					fileDictionary.Remove(fileKey);
                    if (sameNameDictionary.ContainsKey(fileKey.FileName))
                    {
                        System.Collections.Generic.HashSet<EaseFilterFileCacheKey> names = sameNameDictionary[fileKey.FileName];
                        names.Remove(fileKey);
                        if (names.Count == 0)
                        {
                            sameNameDictionary.Remove(fileKey.FileName);
                        }
                    }
				}
			}
		}

        /// <summary>
        /// fileKey is set whenever the folder is known, even if no file matches. Any exception is
        /// rethrown as a plain Exception with the path appended to its message.
        /// </summary>
        public EaseFilterFileInfo FindByName(string fileName, out EaseFilterFileCacheKey fileKey)
		{
            try
            {
                fileKey = null;

                string folderKey = System.IO.Path.GetDirectoryName(fileName).ToLower();

                if (folderDictionary.ContainsKey(folderKey))
                {
                    fileKey = new EaseFilterFileCacheKey() { FolderId = folderDictionary[folderKey], FileName = System.IO.Path.GetFileName(fileName).ToLower() };
                    if (fileDictionary.ContainsKey(fileKey))
                    {
                        return fileDictionary[fileKey];
                    }

                    return null;
                }

                return null;
            }
            catch(Exception ex)
            {
                throw new Exception(ex.Message + " -> " + fileName);
            }
		}

		public EaseFilterFileInfo FindByName(string fileName)
		{
			EaseFilterFileCacheKey fileKey;

			return this.FindByName(fileName, out fileKey);
		}

		/// <summary>
		/// Example: "C:\Docs" becomes "C:\Docs\", while a root "C:\" is returned unchanged.
		/// </summary>
		public string GetFolderName(EaseFilterFileCacheKey fileKey)
		{
			string directory = folderIdDictionary[fileKey.FolderId];
			if (directory.Length > 0 && directory[directory.Length - 1] != '\\')
			{
				directory += @"\";
			}
			return directory;
		}

        /// <summary>
        /// Returns the first key in the same-name set, whose order is not defined, joining stored
        /// folder text with the lowercased name: after Update("C:\Docs\Report.DOCX"), a query for
        /// "D:\x\REPORT.docx" gives "C:\Docs\report.docx".
        /// </summary>
        public bool GetFirstFileByCheckSumm(string fileName, out string oldFileName)
        {
            oldFileName = "";

            string namePart = System.IO.Path.GetFileName(fileName).ToLower();
            if (sameNameDictionary.ContainsKey(namePart))
            {
                EaseFilterFileCacheKey fileKey = sameNameDictionary[namePart].FirstOrDefault();
                if (fileKey != null)
                {
                    oldFileName = GetFolderName(fileKey) + fileKey.FileName;
                    return true;
                }
            }

            return false;
        }

		public System.Collections.Generic.Dictionary<EaseFilterFileCacheKey, EaseFilterFileInfo> FileDictionary
		{
			get
			{
				return this.fileDictionary;
			}
		}
	}
}
