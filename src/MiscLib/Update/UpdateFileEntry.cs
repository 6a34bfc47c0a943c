/*
 * Holds the recorded state of one file in an update list: its relative name, version, hash, size,
 * creation time and flags, plus the version found on disk during a check. Update refreshes these
 * fields by reading the real file under a given base directory. It takes the version from the
 * file's version resource when that parses, and otherwise derives one from the stored version and
 * the hash.
 */
using MiscLib.Encryption;
using System;
using System.Diagnostics;
using System.IO;

namespace MiscLib.Update
{
    public class UpdateFileEntry
    {
        public const string
            ParamVersion = "Version",
            ParamHash = "Hash",
            ParamSize = "Size",
            ParamDateTime = "DateTime",
            ParamUpdateImmediately = "UpdateImmediately",
            ParamVersionEmbedded = "VersionEmbedded",
            FormatDateTime = "yyyyMMddHHmmss";

        private string filename;
        private Version version = new Version(0, 0, 0, 1);
        /// <summary>
        /// Set by the list's CheckEntry to the version found on disk or in the fallback list, just
        /// before comparing. It stays null until a check reaches that point.
        /// </summary>
        private Version currentVersion;
        private string md5hash;
        private long size;
        private DateTime datetime;
        private bool updateImmediately, versionEmbedded;

        public UpdateFileEntry()
        {

        }

        public string FileName
        {
            get
            {
                return this.filename;
            }
            set
            {
                this.filename = value;
            }
        }

        public Version Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
            }
        }

        public Version CurrentVersion
        {
            get
            {
                return this.currentVersion;
            }
            set
            {
                this.currentVersion = value;
            }
        }

        public string MD5Hash
        {
            get
            {
                return this.md5hash;
            }
            set
            {
                this.md5hash = value;
            }
        }

        public long Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = value;
            }
        }

        public DateTime DateTime
        {
            get
            {
                return this.datetime;
            }
            set
            {
                this.datetime = value;
            }
        }

        public bool UpdateImmediately
        {
            get
            {
                return this.updateImmediately;
            }
            set
            {
                this.updateImmediately = value;
            }
        }

        public bool VersionEmbedded
        {
            get
            {
                return this.versionEmbedded;
            }
            set
            {
                this.versionEmbedded = value;
            }
        }

        public bool Run
        {
            get;
            set;
        }

        public string Guid
        {
            get;
            set;
        }

        /// <summary>
        /// FileName must be set before calling. When the file under baseDirectory is absent,
        /// returns false and leaves every field unchanged. Otherwise it overwrites Version,
        /// MD5Hash, Size, DateTime and VersionEmbedded and returns true.
        /// </summary>
        public bool Update(string baseDirectory)
        {
            if (baseDirectory == null)
                throw new ArgumentNullException("BaseDirectory cannot be null");

            // construct the filepath from the base directory
            string filepath = Path.Combine(baseDirectory, FileName);

            // check if the file exists, if not then quit
            if (!File.Exists(filepath))
                return false;

            // retrieve information about the file
            FileInfo fileInfo = new FileInfo(filepath);
            bool fileVersionAvailable;
            Version fileVersion;
            // Hashed before the version is read because the fallback in the catch compares this
            // value with the stored MD5Hash.
            string fileMD5Hash = MD5.ComputeFromFile(filepath);

            // retrieve the file version
            try
            {
                // For a file without a version resource FileVersion is null, so the Version
                // constructor below throws and control falls to the catch. A version string that
                // is not dotted numbers ends up there as well.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filepath);

                // if the previous statement worked then it is likely to be a .NET dll or exe.
                fileVersionAvailable = true;
                fileVersion = new Version(fileVersionInfo.FileVersion);
            }
            catch
            {
                // no version information embedded in file so predict as best we can
                fileVersionAvailable = false;
                if (fileMD5Hash != MD5Hash)
                    fileVersion = new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0),
                        Math.Max(Version.Revision, 0) + 1);
                else
                    fileVersion = this.Version;
            }

            // store all the details we got
            Version = fileVersion;
            MD5Hash = fileMD5Hash;
            Size = fileInfo.Length;
            // Creation time of the file on disk, not its last-write time.
            DateTime = fileInfo.CreationTime;
            VersionEmbedded = fileVersionAvailable;

            return true;
        }
    }
}
