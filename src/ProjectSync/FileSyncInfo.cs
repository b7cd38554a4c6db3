/*
 * Holds one file's sync record as five read/write properties over private fields: name, relative
 * path, checksum, timestamp and a Guid identifier. Values are stored and returned exactly as
 * given, with no validation, no defaults beyond the field types and no behavior.
 */
using System;

namespace ProjectSync
{
    public class FileSyncInfo
    {
        string _FileName;
        string _RelativePath;
        string _CheckSum;
        DateTime _DateTime;
        Guid _UUID;

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        public string RelativePath
        {
            get { return _RelativePath; }
            set { _RelativePath = value; }
        }

        public string CheckSum
        {
            get { return _CheckSum; }
            set { _CheckSum = value; }
        }

        public DateTime DateTime
        {
            get { return _DateTime; }
            set { _DateTime = value; }
        }

        public Guid UUID
        {
            get { return _UUID; }
            set { _UUID = value; }
        }
    }
}
