/*
 * Defines a typed DataSet whose FileInfo table describes a file by id, name, MD5 checksum,
 * relative path, UUID and date-time text. The table overrides row construction so that NewRow
 * yields FileInfoRow objects, whose typed properties then read and write through the named
 * columns.
 */
using System;
using System.Data;

namespace ProjectSync
{
    public class VersionSchema : DataSet
    {
        public class FileInfoDataTable : DataTable
        {
            public FileInfoDataTable() : base("FileInfo")
            {
                Columns.Add("id", typeof(int));
                Columns.Add("FileName", typeof(string));
                Columns.Add("md5Checksum", typeof(string));
                Columns.Add("RelativePath", typeof(string));
                Columns.Add("UUID", typeof(string));
                Columns.Add("DateTime", typeof(string));
            }

            public FileInfoRow NewFileInfoRow()
            {
                // The cast holds because NewRowFromBuilder below makes every row of this table a
                // FileInfoRow.
                return (FileInfoRow)NewRow();
            }

            public void AddFileInfoRow(FileInfoRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// DataTable calls this for each new row, and together with GetRowType it keeps the
            /// rows of this table typed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new FileInfoRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(FileInfoRow);
            }
        }

        public class FileInfoRow : DataRow
        {
            internal FileInfoRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The getters cast the stored value, so reading a column still holding DBNull throws
            /// InvalidCastException.
            /// </summary>
            public int id
            {
                get { return (int)this["id"]; }
                set { this["id"] = value; }
            }

            public string FileName
            {
                get { return (string)this["FileName"]; }
                set { this["FileName"] = value; }
            }

            public string md5Checksum
            {
                get { return (string)this["md5Checksum"]; }
                set { this["md5Checksum"] = value; }
            }

            public string RelativePath
            {
                get { return (string)this["RelativePath"]; }
                set { this["RelativePath"] = value; }
            }

            public string UUID
            {
                get { return (string)this["UUID"]; }
                set { this["UUID"] = value; }
            }

            /// <summary>
            /// The column is typed string, so this property holds date-time text rather than a
            /// System.DateTime value.
            /// </summary>
            public string DateTime
            {
                get { return (string)this["DateTime"]; }
                set { this["DateTime"] = value; }
            }
        }
    }
}
