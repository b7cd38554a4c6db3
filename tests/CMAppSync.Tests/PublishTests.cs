/*
 * Checks that MakeVersionXML copies a build into DISTRO/VERSION and writes both version.xml and
 * version-VERSION.xml. Each file needs a versionid attribute and one FileInfo row per build file,
 * with md5Checksum set to the Base64 MD5 of that file's bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

namespace CMAppSync.Tests
{
    public class PublishTests : SyncTest
    {
        [Fact]
        public void MakeVersionXMLCopiesTheBuildAndListsEachFileWithItsMD5()
        {
            Publish();

            string Data = Path.Combine("sub", "data.txt");
            Assert.Equal("release " + Data, File.ReadAllText(Path.Combine(Distro, "1.0", Data)));
            foreach (string Name in new[] { "version.xml", "version-1.0.xml" })
            {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(Path.Combine(Distro, Name));
                Assert.Equal("1.0", Doc.DocumentElement.GetAttribute("versionid"));
                Assert.Equal(BuildFiles.Length, Doc.DocumentElement.SelectNodes("FileInfo").Count);
                // The XPath matches on FileName, which for a nested file is expected to hold its
                // path relative to the build folder, here sub/data.txt with the host separator.
                XmlNode Row = Doc.SelectSingleNode("//FileInfo[FileName='" + Data + "']");
                Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(Build, Data)))), Row["md5Checksum"].InnerText);
            }

            // A build folder given with a trailing separator gives the same names
            new ApplicationSync { DistroPath = Distro, Version = "1.0" }.MakeVersionXML(Build + Path.DirectorySeparatorChar);
            Assert.Equal("release " + Data, File.ReadAllText(Path.Combine(Distro, "1.0", Data)));
        }
    }
}
