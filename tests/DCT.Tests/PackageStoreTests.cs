/*
 * Tests the package store: PackageManager saves VCG packages into a folder and finds them again
 * from a drive's identification. The lookup may go by application fields, system software fields,
 * a Mondeo UUID or DefineVDB. Each test points the static StoreFolder at its own new folder, saves
 * through SaveNew or by hand, and searches with a DriveFileInfo filled by Lookup. Further tests
 * show that a found package is written again only when PackageChanged is set, and that two found
 * copies of one package merge on save instead of overwriting each other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using FileHandler;
using RendaNia.VCX_VCG;
using Xunit;

namespace DCT.Tests
{
    // Each test gets its own store folder; the tests of a class run one after the other.
    public class PackageStoreTests : IDisposable
    {
        /// <summary>
        /// Read in the field initialiser, before the constructor replaces the static folder, so
        /// Dispose can put the previous one back.
        /// </summary>
        private readonly string m_previousStore = PackageManager.StoreFolder;
        private readonly string m_store = Path.Combine(Path.GetTempPath(), "DCTPackageStore" + Guid.NewGuid().ToString("N"));

        public PackageStoreTests()
        {
            // StoreFolder is static, so every PackageManager call in the test uses this folder
            // until Dispose.
            PackageManager.StoreFolder = m_store;
        }

        public void Dispose()
        {
            PackageManager.StoreFolder = m_previousStore;
            // The check covers a test that ends before anything created the folder; the delete is
            // recursive because saved packages are subfolders of the store.
            if (Directory.Exists(m_store))
                Directory.Delete(m_store, true);
        }

        private static VBNFile Table(ushort id, byte fill)
        {
            // Columns of 2 and 4 bytes make up the six-byte row given to VBNHeader.
            List<VBNColumn> columns = new List<VBNColumn>
            {
                new VBNColumn { Name = "ID", IECType = 3, Size = 2 },
                new VBNColumn { Name = "Value", IECType = 4, Size = 4 }
            };
            // Twelve bytes are two six-byte rows; fill shifts every byte, so Table(1, 0) and
            // Table(1, 5) differ in content, which the merge test relies on.
            byte[] rows = new byte[12];
            for (int i = 0; i < rows.Length; i++)
                rows[i] = (byte)(fill + i);
            return new VBNFile(id, new VBNHeader(1, 6, columns, 2, 2), rows);
        }

        private static PackageWrapper SaveNew(VCGIdentification identification, string folder, string name, VFile file)
        {
            PackageWrapper package = new PackageWrapper();
            package.VCGFile = new VCG(identification);
            package.VCGFile.AddFile(folder, name, file);
            PackageManager.SavePackage(package);
            return package;
        }

        private static DriveFileInfo Lookup(Action<VCGIdentification> set)
        {
            // The identification starts empty and gets only the fields the caller sets; the tests
            // show that unset fields do not take part in the match.
            DriveFileInfo info = new DriveFileInfo();
            set(info.Identification);
            return info;
        }

        [Fact]
        public void SavedPackageIsFoundAgainWithItsFiles()
        {
            DataSet texts = new DataSet();
            texts.Tables.Add("M4T10").Columns.Add("Text");
            texts.Tables[0].Rows.Add("Speed");
            VCGIdentification identification = new VCGIdentification { MCode = "M1", DeviceType = 7, ApplicationID = "A", ApplicationRevision = "3", MicroAppId = new byte[] { 1, 2 } };
            identification.ModuleFolderList.Add(new ModuleFolderPair(MicroModuleType.APPL, "4096"));
            PackageWrapper package = new PackageWrapper();
            package.VCGFile = new VCG(identification);
            package.VCGFile.AddFile("4096", "5", Table(5, 10));
            package.VCGFile.AddFile("4", "T10L1", new VDBFile(texts));
            PackageManager.SavePackage(package);

            // A fresh MicroAppId array is passed, so byte arrays are matched by content, not by
            // reference.
            PackageWrapper found = PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 7; i.ApplicationID = "A"; i.ApplicationRevision = "3"; i.MicroAppId = new byte[] { 1, 2 }; }));

            Assert.Equal(2, found.VCGFile.FileCount);
            Assert.Equal(Table(5, 10).GetAsBinary(), found.VCGFile.GetFile("4096", "5").GetAsBinary());
            // The ID must be restored, not only the row bytes.
            Assert.Equal(5, ((VBNFile)found.VCGFile.GetFile("4096", "5")).ID);
            Assert.Equal("Speed", ((VDBFile)found.VCGFile.GetFile("4", "T10L1")).FileContent.Tables["M4T10"].Rows[0]["Text"]);
            Assert.Equal("4096", found.VCGFile.IdentificationInfo.GetModuleFolderListValue(MicroModuleType.APPL));
            // Only the revision differs, and that alone makes the lookup return null.
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 7; i.ApplicationID = "A"; i.ApplicationRevision = "4"; })));
        }

        [Fact]
        public void MicroModulesFindTheAccumulatedIdentificationByTheirOwnFields()
        {
            SaveNew(new VCGIdentification { MCode = "M1", DeviceType = 7, ApplicationID = "A", ApplicationRevision = "3", APISWID = "S", APISWVersion = "2" }, "8192", "1", Table(1, 0));

            // The lookup leaves ApplicationID and revision unset, and the package's values for
            // them do not stop the match.
            Assert.NotNull(PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 7; i.APISWID = "S"; i.APISWVersion = "2"; })));
            // A field the lookup sets but the package lacks, or a different drive kind, fails.
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 7; i.FB1 = "F"; })));
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 8; i.APISWID = "S"; i.APISWVersion = "2"; })));
            // The drive kind alone names no software version.
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.MCode = "M1"; i.DeviceType = 7; })));
        }

        [Fact]
        public void MondeoApplicationAndSystemLookupsFindTheSavedPackage()
        {
            SaveNew(new VCGIdentification { MCode = "MX", DeviceType = 2, DefineVDB = new byte[] { 9, 9 }, UUID = "U", SWPackageID = "P", SWPackageVersion = "" }, "4", "100", Table(100, 0));

            // SWPackageVersion is the empty string on both sides and still matches.
            Assert.NotNull(PackageManager.FindPackage(Lookup(i => { i.UUID = "U"; i.SWPackageID = "P"; i.SWPackageVersion = ""; })));
            Assert.NotNull(PackageManager.FindPackage(Lookup(i => { i.MCode = "MX"; i.DeviceType = 2; i.DefineVDB = new byte[] { 9, 9 }; })));
            // DefineVDB is compared byte by byte: 9,9 matches in a new array, 9,8 does not.
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.MCode = "MX"; i.DeviceType = 2; i.DefineVDB = new byte[] { 9, 8 }; })));
            Assert.Null(PackageManager.FindPackage(Lookup(i => { i.UUID = "V"; i.SWPackageID = "P"; })));
        }

        [Fact]
        public void StoredPackageIsWrittenAgainOnlyWhenChanged()
        {
            SaveNew(new VCGIdentification { MCode = "M1", APISWID = "S" }, "1", "1", Table(1, 0));
            DriveFileInfo info = Lookup(i => i.APISWID = "S");
            PackageWrapper found = PackageManager.FindPackage(info);

            // Adding a file does not mark the package as changed, so this save leaves the stored
            // copy with one file.
            found.VCGFile.AddFile("1", "2", Table(2, 0));
            PackageManager.SavePackage(found);
            Assert.Equal(1, PackageManager.FindPackage(info).VCGFile.FileCount);

            found.PackageChanged = true;
            PackageManager.SavePackage(found);
            // A completed write resets the flag, so saving the same object again would write
            // nothing.
            Assert.False(found.PackageChanged);
            Assert.Equal(2, PackageManager.FindPackage(info).VCGFile.FileCount);
            // The second write replaced the stored package in its own folder instead of adding a
            // new folder.
            Assert.Single(Directory.GetDirectories(m_store));
        }

        [Fact]
        public void TwoCopiesOfOnePackageAddUp()
        {
            SaveNew(new VCGIdentification { ApplicationID = "A", APISWID = "S" }, "1", "1", Table(1, 0));
            PackageWrapper application = PackageManager.FindPackage(Lookup(i => i.ApplicationID = "A"));
            // Both lookups find the one stored package but return separate objects, each with its
            // own file list.
            PackageWrapper system = PackageManager.FindPackage(Lookup(i => i.APISWID = "S"));

            application.VCGFile.AddFile("1", "2", Table(2, 0));
            application.PackageChanged = true;
            system.VCGFile.AddFile("2", "1", Table(1, 5));
            system.PackageChanged = true;
            PackageManager.SavePackage(application);
            // The second save merges with what the first wrote: the stored package ends with the
            // original file, 1/2 from application and 2/1 from system.
            PackageManager.SavePackage(system);

            VCG saved = PackageManager.FindPackage(Lookup(i => i.ApplicationID = "A")).VCGFile;
            Assert.Equal(3, saved.FileCount);
            Assert.Equal(Table(1, 5).GetAsBinary(), saved.GetFile("2", "1").GetAsBinary());
        }
    }
}
