/*
 * Loads, edits, checks and saves a list of update file entries kept as XML, with one File element
 * per entry under a FileListDetails root. The one-argument constructor reads the list from disk.
 * The two-argument one parses list text passed in and also loads the on-disk list at the same path
 * into currentList, which CheckEntry consults for files that carry no version of their own.
 * CheckFiles compares each entry with the real file under BaseDirectory and returns those that are
 * missing, differ or could not be read. DataDoc rebuilds the XML from the entries on each access,
 * Save writes it, and the static helpers do load, change and save in one call.
 */
using MiscLib.Encryption;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace MiscLib.Update
{
    public class UpdateFileList : System.Collections.Generic.IEnumerable<UpdateFileEntry>
    {
        private string _UpdateDirectory;
        private string _UpdateFileName;
        private string _UpdaterData;
        /// <summary>
        /// Set only by the two-argument constructor. While it is null, CheckEntry has no fallback
        /// list and reports MissingVersionInfo for entries without an embedded version.
        /// </summary>
        private UpdateFileList currentList;
        /// <summary>
        /// Add keeps names unique (case-insensitive), but ParseUpdateFile appends without that
        /// check, so a list file with repeated paths yields repeated entries.
        /// </summary>
        private List<UpdateFileEntry> files = new List<UpdateFileEntry>();

        /// <summary>
        /// Parses the list file at once, so a missing or malformed file makes the constructor
        /// throw.
        /// </summary>
        public UpdateFileList(string UpdatePathFileName)
        {
            _UpdateDirectory = Path.GetDirectoryName(UpdatePathFileName);
            _UpdateFileName = Path.GetFileName(UpdatePathFileName);
            currentList = null;

            ParseUpdateFile();
        }

        /// <summary>
        /// Entries come from UpdaterData, while the file named by updaterFileName is parsed
        /// separately into currentList. That file must therefore exist and parse as well.
        /// </summary>
        public UpdateFileList(string updaterFileName, string UpdaterData)
        {
            _UpdateDirectory = Path.GetDirectoryName(updaterFileName);
            this.UpdateFileName = Path.GetFileName(updaterFileName);
            _UpdaterData = UpdaterData;

            currentList = new UpdateFileList(updaterFileName);

            ParseUpdateFile();
        }

        public string BaseDirectory
        {
            get
            {
                return _UpdateDirectory;
            }
            set
            {
                _UpdateDirectory = value;
            }
        }

        public int UpdateFileSize
        {
            get
            {
                // Length in characters of the serialized XML, rebuilt from the entries on every
                // read.
                return DataDoc.OuterXml.Length;
            }
        }

        public string UpdateFileName
        {
            get
            {
                return _UpdateFileName;
            }
            set
            {
                _UpdateFileName = value;
            }
        }

        public string UpdatePathFileName
        {
            // Target of Save(). BaseDirectory is also the root that CheckEntry and FileListUpdate
            // resolve entry names against.
            get { return Path.Combine(BaseDirectory, UpdateFileName); }
        }

        public int Count
        {
            get
            {
                return files.Count;
            }
        }

        public UpdateFileEntry this[int index]
        {
            get
            {
                return files[index];
            }
        }

        /// <summary>
        /// An entry whose FileName matches an existing one, case-insensitively in the current
        /// culture, replaces it in place; otherwise it is appended.
        /// </summary>
        public void Add(UpdateFileEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException("UpdateFileEntry cannot be null");

            int index = FindEntryIndex(entry.FileName);
            if (index < 0)
                files.Add(entry);
            else
                files[index] = entry;
        }

        /// <summary>
        /// Matches by reference, since UpdateFileEntry does not override Equals. Pass the instance
        /// obtained from FindEntry or the indexer, not a new entry with the same name.
        /// </summary>
        public bool Remove(UpdateFileEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException("UpdateFileEntry cannot be null");

            return files.Remove(entry);
        }

        public UpdateFileEntry[] ToArray()
        {
            return files.ToArray();
        }

        /// <summary>
        /// Rebuilds files from the XML. GetAttribute returns an empty string for an absent
        /// attribute, and that empty string drives the defaults below.
        /// </summary>
        protected void ParseUpdateFile()
        {
            files.Clear();

            {
                if (_UpdateFileName != null)
                {
                    XmlDocument updateFile = new XmlDocument();

                    if (_UpdaterData != null)
                        updateFile.LoadXml(_UpdaterData);
                    else
                        updateFile.Load(Path.Combine(_UpdateDirectory, _UpdateFileName));

                    foreach (XmlElement fileDetail in updateFile.GetElementsByTagName("File"))
                    {
                        string filePath = fileDetail.GetAttribute("FilePath");
                        string fileSize = fileDetail.GetAttribute("FileSize");
                        string fileMD5 = fileDetail.GetAttribute("FileMD5");
                        string fileVersion = fileDetail.GetAttribute("FileVersion");
                        bool fileRun = false;
                        try
                        {
                            // An absent or non-boolean FileRun makes ToBoolean throw, which leaves
                            // fileRun false.
                            fileRun = Convert.ToBoolean(fileDetail.GetAttribute("FileRun"));
                        }
                        catch (Exception)
                        {
                        }
                        string fileGuid = "";
                        try
                        {
                            fileGuid = fileDetail.GetAttribute("FileGuid");
                        }
                        catch (Exception)
                        {
                        }

                        UpdateFileEntry entry = new UpdateFileEntry();
                        bool entryInvalid = false;

                        // Now build an UpdateFileEntry object
                        try
                        {
                            entry.FileName = filePath;
                            entry.Version = fileVersion.Length == 0 ? new Version("0.0.0.0") : new Version(fileVersion);
                            entry.MD5Hash = fileMD5;
                            // ToUInt32 throws on an empty, negative or over-large size, as the
                            // Version constructor does on bad text. Such an element is skipped and
                            // the rest of the list still loads.
                            entry.Size = Convert.ToUInt32(fileSize);
                            entry.UpdateImmediately = false;
                            entry.VersionEmbedded = fileVersion.Length > 0;
                            entry.Run = fileRun;
                            entry.Guid = fileGuid;
                        }
                        catch
                        {
                            entryInvalid = true;
                        }

                        if (!entryInvalid)
                            files.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes every entry from disk; entries whose file is missing keep their old values.
        /// </summary>
        public void FileListUpdate()
        {
            foreach (UpdateFileEntry entry in files)
            {
                entry.Update(BaseDirectory);
            }
        }

        /// <summary>
        /// Finds how an entry relates to the file now under BaseDirectory. A missing file counts as
        /// EntryVersionHigher so that it gets fetched. A hashing failure, including a null stored
        /// hash, gives ReadError. The current version comes from the file's version resource when
        /// the entry is marked embedded, otherwise from currentList, where an unlisted file counts
        /// as 0.0.0.0.
        /// </summary>
        protected UpdateCheckResult CheckEntry(UpdateFileEntry FileEntry)
        {
            bool md5Equal;
            string filever;

            // first check if the file exists.
            // then get the md5 hash and version information
            try
            {
                string filePath = Path.Combine(BaseDirectory, FileEntry.FileName);
                if (!File.Exists(filePath)) return UpdateCheckResult.EntryVersionHigher;
                
                // check md5 hash compare
                md5Equal = FileEntry.MD5Hash.Equals(MD5.ComputeFromFile(filePath), StringComparison.InvariantCultureIgnoreCase);
            }
            catch
            {
                return UpdateCheckResult.ReadError;
            }

            // check the version.
            if (FileEntry.VersionEmbedded)
                try
                {
                    // get embedded version
                    FileVersionInfo fileVer = FileVersionInfo.GetVersionInfo(Path.Combine(BaseDirectory, FileEntry.FileName));
                    // FileVersion is null when the file has no version resource, so the Version
                    // constructor below throws and the result is MissingVersionInfo.
                    filever = fileVer.FileVersion; // e.g. "0.6.0.0"
                }
                catch
                {
                    return UpdateCheckResult.ReadError;
                }
            else if (currentList != null)
            {
                // get the version of file from FileList file
                UpdateFileEntry listEntry = currentList.FindEntry(FileEntry.FileName);
                if (listEntry != null)
                    filever = listEntry.Version.ToString();
                else filever = "0.0.0.0";
            }
            else
                return UpdateCheckResult.MissingVersionInfo;

            Version curver;
            try
            {
                curver = new Version(filever);
            }
            catch
            {
                return UpdateCheckResult.MissingVersionInfo;
            }

            FileEntry.CurrentVersion = curver;

            int comparison = FileEntry.Version.CompareTo(curver);
            if (comparison < 0)
                return UpdateCheckResult.EntryVersionLower;
            else if (comparison > 0 || (comparison == 0 && !md5Equal))
                return UpdateCheckResult.EntryVersionHigher;
            else
                return UpdateCheckResult.VersionEqual;
        }

        /// <summary>
        /// Collects the entries to fetch: EntryVersionHigher and ReadError are included, while
        /// EntryVersionLower, VersionEqual and MissingVersionInfo are skipped. Entries that reach
        /// the comparison also get CurrentVersion set as a side effect.
        /// </summary>
        public UpdateFileEntry[] CheckFiles()
        {
            List<UpdateFileEntry> updateList = new List<UpdateFileEntry>();

            foreach (UpdateFileEntry entry in files)
            {
                UpdateCheckResult result = CheckEntry(entry);

                if (result == UpdateCheckResult.EntryVersionHigher || result == UpdateCheckResult.ReadError)
                    updateList.Add(entry);
            }

            return updateList.ToArray();
        }

        /// <summary>
        /// Linear scan returning the first case-insensitive match in the current culture, or -1.
        /// </summary>
        private int FindEntryIndex(string filename)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].FileName.Equals(filename, StringComparison.CurrentCultureIgnoreCase))
                    return i;

            return -1;
        }

        public UpdateFileEntry FindEntry(string filename)
        {
            int index = FindEntryIndex(filename);
            return (index >= 0) ? this[index] : null;
        }

        /// <summary>
        /// Builds a new document on every access, so changes made to the returned document are not
        /// kept. FileRun is written only when true and FileGuid only when non-empty, which matches
        /// the defaults ParseUpdateFile applies when they are absent.
        /// </summary>
        public XmlDocument DataDoc
        {
            get
            {
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "yes");
                xmlDoc.AppendChild(xmlDoc.CreateElement("FileListDetails"));

                foreach (UpdateFileEntry entry in this.files)
                {
                    XmlElement nodeFile = xmlDoc.CreateElement("File");
                    nodeFile.SetAttribute("FilePath", entry.FileName);
                    nodeFile.SetAttribute("FileSize", entry.Size.ToString());
                    nodeFile.SetAttribute("FileMD5", entry.MD5Hash);
                    nodeFile.SetAttribute("FileVersion", entry.Version.ToString());
                    if (entry.Run)
                        nodeFile.SetAttribute("FileRun", entry.Run.ToString());
                    if (entry.Guid != null)
                        if (entry.Guid.Length > 0)
                            nodeFile.SetAttribute("FileGuid", entry.Guid);
                    xmlDoc.DocumentElement.AppendChild(nodeFile);
                }

                return xmlDoc;
            }
        }

        public void Save()
        {
            Save(UpdatePathFileName);
        }

        public void Save(string filename)
        {
            DataDoc.Save(filename);
        }

        /// <summary>
        /// Loads the list at updaterFilePath and refreshes or creates the entry for filename,
        /// resolved relative to the list's directory. It then overrides the read version with the
        /// given one and saves. Returns false, and saves nothing, when that file does not exist.
        /// </summary>
        public static bool UpdateFileVersion(string updaterFilePath, string filename, Version version)
        {
            if ((updaterFilePath == null || filename == null) || (version == null)) throw new ArgumentNullException();

            UpdateFileList list = new UpdateFileList(updaterFilePath);
            UpdateFileEntry entry = list.FindEntry(filename);

            if (entry == null)
            {
                // new entry
                entry = new UpdateFileEntry();
                entry.FileName = filename;
            }

            if (entry.Update(list.BaseDirectory))
            {
                // Assigned after Update so the caller's version replaces the one read or derived
                // from the file, while VersionEmbedded still reflects what Update found.
                entry.Version = version;
                list.Add(entry);
                list.Save();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false without saving when no entry matches; the match is case-insensitive.
        /// </summary>
        public static bool RemoveFile(string updaterFilePath, string filename)
        {
            if (updaterFilePath == null || filename == null)
                throw new ArgumentNullException();

            UpdateFileList list = new UpdateFileList(updaterFilePath);
            UpdateFileEntry entry = list.FindEntry(filename);

            if (entry != null)
            {
                // remove the entry
                list.Remove(entry);
                list.Save();
                return true;
            }

            return false;
        }

        #region IEnumerable<UpdateFileEntry> Members

        public IEnumerator<UpdateFileEntry> GetEnumerator()
        {
            return files.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return files.GetEnumerator();
        }

        #endregion
    }
}
