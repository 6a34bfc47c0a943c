/*
 * Records one file of an update list: its relative name, expected version, hash, size, creation
 * time and flags, plus CurrentVersion, the version seen during a check. Update reads the actual
 * file under a base directory to refresh those fields. It uses the file's version resource when
 * that parses, and otherwise derives a version from the stored one and the hash. ToString gives a
 * one-line summary of name, versions, hash and size.
 */
using MiscLib.Encryption;
using System;
using System.IO;

namespace UpdateLib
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

        private string _FileName;
        private Version _Version = new Version(0, 0, 0, 1);
        private string _MD5hash;
        private long _Size;
        /// <summary>
        /// Set by the list's CheckEntry before it compares versions. It is null until then, and
        /// ToString prints it as empty.
        /// </summary>
        private Version _CurrVersion;
        private DateTime datetime;
        private bool updateImmediately, versionEmbedded;

        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
            }
        }

        public Version Version
        {
            get
            {
                return _Version;
            }
            set
            {
                _Version = value;
            }
        }

        public string MD5hash
        {
            get
            {
                return _MD5hash;
            }
            set
            {
                _MD5hash = value;
            }
        }

        public long Size
        {
            get
            {
                return _Size;
            }
            set
            {
                _Size = value;
            }
        }

        public Version CurrentVersion
        {
            get
            {
                return _CurrVersion;
            }
            set
            {
                _CurrVersion = value;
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
        /// FileName must already be set. Returns false and changes nothing when the file is absent.
        /// Otherwise it overwrites Version, MD5hash, Size, DateTime and VersionEmbedded and returns
        /// true.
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
            // Hashed first because the no-version fallback compares this value against the stored
            // MD5hash.
            string fileMD5Hash = MD5.ComputeFromFile(filepath);

            // retrieve the file version
            try
            {
                // GetVersionInfo returns for most existing files, but FileVersion is null without
                // a version resource. It is the Version constructor that then throws and sends
                // control to the catch.
                System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filepath);

                // if the previous statement worked then it is likely to be a .NET dll or exe.
                fileVersionAvailable = true;
                fileVersion = new Version(fileVersionInfo.FileVersion);
            }
            catch
            {
                // no version information embedded in file so predict as best we can
                fileVersionAvailable = false;
                if (fileMD5Hash != MD5hash)
                    fileVersion = new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0),
                        Math.Max(Version.Revision, 0) + 1);
                else
                    fileVersion = this.Version;
            }

            // store all the details we got
            Version = fileVersion;
            MD5hash = fileMD5Hash;
            Size = fileInfo.Length;
            // Creation time, not last-write time, of the file on disk.
            DateTime = fileInfo.CreationTime;
            VersionEmbedded = fileVersionAvailable;

            return true;
        }

        public override string ToString()
        {
            return string.Format(
                "FN={0} Ver={1} MD5={2} Size={3} CurrVer={4}",
                _FileName, Version, _MD5hash, _Size, _CurrVersion);
        }
    }
}
