using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using CMAppSync;
using Xunit;

namespace CMAppSync.Tests
{
    public class PublishTests
    {
        [Fact]
        public void MakeVersionXMLCopiesTheBuildAndListsEachFileWithItsMD5()
        {
            string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string Build = Path.Combine(Root, "build");
            Directory.CreateDirectory(Path.Combine(Build, "sub"));
            File.WriteAllText(Path.Combine(Build, "app.exe"), "app");
            File.WriteAllText(Path.Combine(Build, "sub", "data.txt"), "data");

            ApplicationSync Sync = new ApplicationSync { DistroPath = Path.Combine(Root, "distro"), Version = "1.2" };
            Sync.MakeVersionXML(Build);

            Assert.Equal("data", File.ReadAllText(Path.Combine(Root, "distro", "1.2", "sub", "data.txt")));
            foreach (string Name in new[] { "version.xml", "version-1.2.xml" })
            {
                XmlDocument Doc = new XmlDocument();
                Doc.Load(Path.Combine(Root, "distro", Name));
                Assert.Equal("1.2", Doc.DocumentElement.GetAttribute("versionid"));
                XmlNodeList Rows = Doc.DocumentElement.SelectNodes("FileInfo");
                Assert.Equal(2, Rows.Count);
                XmlNode Row = Doc.SelectSingleNode("//FileInfo[FileName='sub" + Path.DirectorySeparatorChar + "data.txt']");
                Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(Build, "sub", "data.txt")))), Row["md5Checksum"].InnerText);
            }
            Directory.Delete(Root, true);
        }
    }
}
