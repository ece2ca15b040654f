using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using CommUtils;
using DCTDomain;
using FileHandler;
using RendaNia.VCX_VCG;
using Xunit;

namespace DCT.Tests
{
    /// <summary>
    /// The micro jobs against the stand-in micro drive (Devices/Micro.xml): identification, tree
    /// upload from its memory image, values by ID, status and fault reset.
    /// </summary>
    public class DriveMicroTests : DriveOnlineTestBase
    {
        /// <summary>
        /// A drive linked to the stand-in micro drive (COM5 or 127.0.0.1:10010) and identified.
        /// </summary>
        private Drive ConnectMicro(bool online = true, bool serial = false)
        {
            return Connect(online, serial, "COM5", "10010");
        }

        private static string[] Rows(DataTable table)
        {
            // Each row becomes its cells joined by spaces, for example "-1 2024-05-17".
            return table.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)).ToArray();
        }

        private static IEnumerable<ItemGroup> Groups(Element group)
        {
            return group.Children.OfType<ItemGroup>();
        }

        [Fact]
        public void IdentifiesTheMicroDriveOverItsSerialPort()
        {
            // Not online and over the serial link: only the identification is done.
            Drive drive = ConnectMicro(false, true);

            TargetInfo info = drive.CommunicationSettings.Info;
            Assert.Equal(new object[] { "Stand-in Micro drive", 10, DriveModel.Micro, "M010", (ushort)1, 0x2000u },
                new object[] { info.DriveName, info.DriveModelType, drive.CommunicationSettings.Model, info.MCode, info.DeviceType, info.GetModuleListRAMAddress() });
            MicroIdentification id = info.MicroVersionInfos;
            Assert.Equal(new[] { "7001", "112", "7002", "105", "10010", "3", "1101", "7", "5", "2024-05-17", "13:45:10" },
                new[] { id.APISWID, id.APISWVersion, id.PowerSWID, id.PowerSWVersion, id.ApplicationID, id.ApplicationRevision,
                    id.MCASWID, id.MCASWVersion, id.APIFirmwareInterface, id.Date, id.Time });
            // The MicroAppId bytes are read as a VBN table 79 whose two rows hold the date and the
            // time.
            Assert.Equal(new[] { "-1 2024-05-17", "-2 13:45:10" }, Rows(VBNFile.FromBinary(79, id.MicroAppId).AsDataTable));

            List<DriveInfoItem> infos = new List<DriveInfoItem>
            {
                new DriveInfoItem("Max frequency", "", new clsID(102), false),
                new DriveInfoItem("Unknown", "", new clsID(999), false)
            };
            drive.DriveCommunication.ReadMicroDriveInfoValues(infos);
            // Reading ID 102 gives "50", while the unknown ID 999 is marked failed instead of
            // stopping the read.
            Assert.Equal(new object[] { "50", false, true }, new object[] { infos[0].Value, infos[0].FailedToRead, infos[1].FailedToRead });
        }

        [Fact]
        public void UploadsTheParameterTreeFromTheMemoryImage()
        {
            Drive drive = ConnectMicro();
            bool whole = false;
            // With whole false the upload succeeds but leaves groups unloaded, and a second call
            // with whole true loads the rest.
            Assert.True(drive.UploadTreeFromDrive(ref whole, false));
            Assert.False(drive.RootGroupCompletelyLoaded);
            whole = true;
            Assert.True(drive.LoadUnloadedGroupsFromDrive(ref whole, false));

            Assert.True(drive.RootGroupCompletelyLoaded);
            // Modules 4, 70 and 45 each carry table groups 90 and 91.
            Assert.Equal(new[] { "4: 90 91", "70: 90 91", "45: 90 91" },
                Groups(drive.RootGroup).Select(g => g.Module + ":" + string.Concat(Groups(g).Select(c => " " + c.Table))));
            // Item IDs of each group that has a table, in tree order; the 0 is an item whose ID is
            // 0.
            Assert.Equal(new[] { "1 2 3", "101 102 103 0", "104 105", "602", "601", "402", "401" },
                All(drive.RootGroup).OfType<ItemGroup>().Where(g => g.Table != 0)
                    .Select(g => string.Join(" ", g.Children.OfType<Item>().Select(i => i.ItemID))));
            Assert.Equal(new[] { "0", "50", "1500", "5", "40", "1" }, new[] { 101, 102, 105, 3, 601, 401 }.Select(i => Value(ItemByID(drive, i))));
            Item minimum = ItemByID(drive, 101);
            Assert.Equal(new[] { "0", "50", "Hz", "rpm" },
                new[] { Text(minimum, "Min"), Text(minimum, "Max"), Text(minimum, "UnitText"), Text(ItemByID(drive, 105), "UnitText") });
            ConvPairTable pairs = null;
            string text = null;
            // Conversion pair table 100 of module 4 maps the value 1 to "Hz".
            Assert.True(drive.ConvPairTableStorage.GetConvPairTable(4, 100, ref pairs));
            Assert.True(pairs.GetText(1, ref text));
            Assert.Equal("Hz", text);
        }

        [Fact]
        public void ReadsAndWritesMicroParameterValues()
        {
            Drive drive = Upload(ConnectMicro());
            Item minimum = ItemByID(drive, 101);
            Item maximum = ItemByID(drive, 102);
            byte status = 0;
            // Counts DRIVE6 events up to now, so only events from the writes below are compared.
            int refusals = EventCount("DRIVE6");

            maximum.SetValue("60");
            Assert.True(drive.WriteValue(maximum, true, ref status));
            minimum.SetValue("55");
            Assert.True(drive.WriteValue(minimum, true, ref status));
            minimum.SetValue("61"); // above the maximum frequency, the minimum's Max
            Assert.False(drive.WriteValue(minimum, true, ref status));
            minimum.SetValue("abc");
            Assert.False(drive.WriteValue(minimum, true, ref status, true));

            // The two refused writes add just one DRIVE6 event between them.
            Assert.Equal(refusals + 1, EventCount("DRIVE6"));
            Assert.True(drive.ReadValue(minimum, true));
            string monitored = null;
            Assert.True(drive.ReadValueToMonitor(102, ref monitored));
            // Writing 60 to ID 102 also raised the minimum's Max to 60, and monitoring ID 102
            // reads the same 60.
            Assert.Equal(new[] { "55", "60", "60" }, new[] { Value(minimum), Text(minimum, "Max"), monitored });
            Assert.False(drive.ReadValueToMonitor(999, ref monitored));
        }

        [Fact]
        public void StatusThreadReportsTheMicroStatusAndAFaultResetClearsIt()
        {
            Drive drive = ConnectMicro();
            ManualResetEvent changed = new ManualResetEvent(false);
            drive.DriveStatusChanged += d => changed.Set();

            // Waits up to 5 s for the status thread's first report.
            Assert.True(changed.WaitOne(5000));
            Assert.Equal(new object[] { 2, 2, 1, 2, "9", 1, 0, 0x042Cu },
                new object[] { drive.GetMotorReady(), drive.GetMotorRunning(), drive.GetMotorDirection(), drive.GetFault(),
                    drive.GetFaultCodeText(), drive.GetAlarm(), drive.GetControlPlace(), drive.GetStatusWord() });

            drive.ClearActiveFaultsFromDrive();
            Assert.True(drive.DriveCommunication.ClearActiveFaults(DriveModel.Micro));
            Assert.True(drive.GetMotorStatus());
            string activeFault = null;
            Assert.True(drive.DriveCommunication.ReadActiveFault(ref activeFault));
            // After the reset the fault state drops from 2 to 1, the fault text empties and the
            // status word goes from 0x042C to 0x002C, so only bit 0x0400 is cleared.
            Assert.Equal(new object[] { 1, "", 0x002Cu, "0" }, new object[] { drive.GetFault(), drive.GetFaultCodeText(), drive.GetStatusWord(), activeFault });
        }

        [Fact]
        public void FlashHeadersLeadToTableListsOfFiveAndSixByteEntries()
        {
            Drive drive = ConnectMicro(false);

            // 0x300: header version 4, 5-byte entries; 0x6D00: version 5, 6-byte entries.
            MicroCommunicationHandler appl = drive.DriveCommunication.SetMicroCommunication(0x300, null, 0, MicroModuleType.APPL);
            // GetDataTable takes the module and the table, here module 4, table 79, reached
            // through the header at 0x300.
            Assert.Equal(new[] { "-1 2024-05-17", "-2 13:45:10" }, Rows(appl.GetDataTable(4, 79, false, Guid.NewGuid())));
            MicroCommunicationHandler api = drive.DriveCommunication.SetMicroCommunication(0x6D00, null, 0, MicroModuleType.API);
            Assert.Equal(new[] { "601 Switching freq 1 80 15 255 160 255" }, Rows(api.GetDataTable(70, 1, false, Guid.NewGuid())));
        }

        [Fact]
        public void AGroupOfATableMissingFromTheTableListFailsToLoad()
        {
            Drive drive = ConnectMicro();
            bool whole = false;
            Assert.True(drive.UploadTreeFromDrive(ref whole, false));
            // Table 92 of module 45 is not in the drive's table list, so the group is attached by
            // hand and its load must fail with a COMM15 event.
            ItemGroup missing = new ItemGroup(drive, 45, 92, 0);
            Groups(drive.RootGroup).Single(g => g.Module == 45).AddElement(missing);
            int failures = EventCount("COMM15");

            Assert.False(drive.LoadGroupFromDrive(missing, ref whole, false));
            Assert.Equal(failures + 1, EventCount("COMM15"));
        }

        [Fact]
        public void StoredUploadIsServedFromThePackageSavedOffline()
        {
            Drive first = Upload(ConnectMicro(), true);
            uint fromDrive = Frames(first);
            first.GoOffline();
            // Waits up to 5 s, in 50 steps of 100 ms, until the store holds at least 12 .vbn files
            // written after going offline.
            for (int i = 0; i < 50 && (!Directory.Exists(PackageManager.StoreFolder)
                || Directory.GetFiles(PackageManager.StoreFolder, "*.vbn", SearchOption.AllDirectories).Length < 12); i++)
                Thread.Sleep(100);

            Drive second = ConnectMicro();
            uint identifying = Frames(second);
            Upload(second, true);

            Func<Drive, string[]> dump = d => All(d.RootGroup).Select(e => e.GetType().Name + " " + e.Module + "/" + e.Table + "/" + e.Row
                + (e is ItemAttribute ? " " + ((ItemAttribute)e).Name + "=" + ((ItemAttribute)e).Value : "")).ToArray();
            Assert.Equal(dump(first), dump(second));
            // Frames spent on identification are subtracted, and the upload served from the store
            // must need under half the frames of the upload from the drive.
            Assert.True(Frames(second) - identifying < fromDrive / 2, (Frames(second) - identifying) + " frames, " + fromDrive + " from the drive");
        }
    }
}
