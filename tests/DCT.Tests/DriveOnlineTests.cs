using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using CommUtils;
using DataLogger;
using DCTDomain;
using FileHandler;
using ICSharpCode.SharpZipLib.Zip;
using RendaNia;
using RendaNia.EventReporting;
using RendaNia.VCX_VCG;
using StandIn;
using Xunit;

// Online drives share the stand-in device folder, the package store and the event log, which are
// static: the tests of this assembly run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCT.Tests
{
    /// <summary>
    /// Base of the online tests: each test gets its own copy of the shipped device files (so a
    /// fresh stand-in drive) and its own package store, and every drive it connects goes offline.
    /// </summary>
    public abstract class DriveOnlineTestBase : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the static folders
        /// before they are replaced, and Dispose can restore whatever was set before this test.
        /// </summary>
        private readonly string m_previousDevices = StandInDrive.DeviceFolder;
        private readonly string m_previousStore = PackageManager.StoreFolder;
        /// <summary>
        /// Every drive made by Connect is recorded here, so Dispose takes it offline even when an
        /// assertion fails partway through a test.
        /// </summary>
        private readonly List<Drive> m_drives = new List<Drive>();
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) makes the folder unique per test
        /// instance, so files left in a folder that could not be deleted never leak into a later
        /// test.
        /// </summary>
        protected readonly string m_folder = Path.Combine(Path.GetTempPath(), "DCTOnline" + Guid.NewGuid().ToString("N"));

        protected DriveOnlineTestBase()
        {
            // The shipped device files sit in a "Devices" folder beside the assembly holding
            // StandInDrive. CodeBase is a URI, so it goes through Uri.LocalPath to become a file
            // path. Only *.xml files are copied, so a test can rewrite its copy without touching
            // the shipped set.
            string shipped = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandInDrive).Assembly.CodeBase).LocalPath), "Devices");
            Directory.CreateDirectory(Path.Combine(m_folder, "Devices"));
            foreach (string file in Directory.GetFiles(shipped, "*.xml"))
                File.Copy(file, Path.Combine(m_folder, "Devices", Path.GetFileName(file)));
            StandInDrive.DeviceFolder = Path.Combine(m_folder, "Devices");
            // The Packages folder is not created here. It may stay absent until a package is
            // saved, which is why the package test checks Directory.Exists before searching it.
            PackageManager.StoreFolder = Path.Combine(m_folder, "Packages");
        }

        public void Dispose()
        {
            // GoOffline is called on every recorded drive, including ones a test has already taken
            // offline, so a second call on the same drive has to be harmless.
            foreach (Drive drive in m_drives)
                drive.GoOffline();
            Thread.Sleep(200); // lets the package save that GoOffline starts finish
            // The folders are restored only after the drives are offline and the wait has passed,
            // so a background save still writes into this test's store rather than the restored
            // one.
            StandInDrive.DeviceFolder = m_previousDevices;
            PackageManager.StoreFolder = m_previousStore;
            try
            {
                // Deletion is recursive. An IOException, for instance from a file still held open,
                // is swallowed so cleanup never fails a test; the folder is then left behind.
                Directory.Delete(m_folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// A drive linked to a stand-in drive (by default the Mondeo one) and identified; online
        /// when asked (the status thread then polls it).
        /// </summary>
        protected Drive Connect(bool online = true, bool serial = false, string comPort = "COM7", string port = "10001")
        {
            // The drive is added to m_drives before any assertion, so a failing
            // CreateCommunication still leaves it for Dispose to take offline.
            Drive drive = new Drive(DriveProperties.DriveType.Drive);
            m_drives.Add(drive);
            CommunicationSettings settings = drive.CommunicationSettings;
            // Both the serial fields and the Ethernet fields are filled whichever medium is
            // chosen; Media decides which of them applies.
            settings.Media = serial ? CommunicationSettings.CommunicationType.Serial : CommunicationSettings.CommunicationType.Ethernet;
            settings.ComPort = comPort;
            settings.Baudrate = 115200;
            settings.IP = "127.0.0.1";
            settings.Port = port;
            Assert.True(drive.CreateCommunication());
            // Identification runs before GoOnline and its result is stored in the settings, where
            // IdentifiesTheMondeoDrive reads it. With online false the drive stays linked and
            // identified, but no status thread polls it.
            settings.Info = drive.CheckDriveInformation();
            if (online)
                Assert.True(drive.GoOnline());
            return drive;
        }

        protected static Drive Upload(Drive drive, bool stored = false)
        {
            // The flag passed by reference starts true to ask for the whole tree, whereas
            // UploadsTheParameterTreeGroupByGroup passes false to get only the top groups. stored
            // is forwarded unchanged, and the package test passes true on both of its connections.
            bool whole = true;
            Assert.True(drive.UploadTreeFromDrive(ref whole, stored));
            return drive;
        }

        protected static IEnumerable<Element> All(Element element)
        {
            // Depth-first pre-order: the element itself, then each child's subtree in order.
            // Children is copied with ToList before looping, so each level is iterated as a
            // snapshot taken when it is reached. Recursion depth equals tree depth.
            yield return element;
            foreach (Element child in element.Children.ToList())
            {
                foreach (Element nested in All(child))
                    yield return nested;
            }
        }

        protected static Item ItemByID(Drive drive, int id)
        {
            // Single throws when no item, or more than one item, has the ID, so a test fails here
            // if the upload missed or duplicated an item.
            return All(drive.RootGroup).OfType<Item>().Single(i => i.ItemID == id);
        }

        protected static ItemAttribute Attribute(Element element, string name)
        {
            // Only direct children are searched, and the first attribute with the name wins. The
            // result is null when none matches.
            return element.Children.OfType<ItemAttribute>().FirstOrDefault(a => a.Name == name);
        }

        /// <summary>
        /// The "Text" value of a text attribute, or the attribute's own value.
        /// </summary>
        protected static string Text(Element element, string name)
        {
            ItemAttribute attribute = Attribute(element, name);
            // A missing attribute gives null. Convert.ToString turns a null value into an empty
            // string, so a missing attribute and an empty one stay distinguishable.
            if (attribute == null)
                return null;
            AttributeValue text = attribute.Children.OfType<AttributeValue>().FirstOrDefault(v => v.Name == "Text");
            return Convert.ToString(text != null ? text.Value : attribute.Value);
        }

        protected static string Value(Item item)
        {
            object value = null;
            // GetValue fills value by reference and reports success. A failed read gives null
            // rather than an empty string, so assertions can tell the two apart.
            return item.GetValue(ref value) ? Convert.ToString(value) : null;
        }

        protected static int EventCount(string definition)
        {
            // Entries are matched by prefix, so events whose text carries appended details still
            // count. The event store is never reset here, so callers compare a count taken before
            // an action with one taken after it, never an absolute number.
            string text = EventDefinitionManager.GetDefinitionText(definition);
            return EventStorage.Events.Count(e => e.Text.StartsWith(text));
        }

        protected static uint Frames(Drive drive)
        {
            // The FramesSent counter only grows, so tests subtract two readings to measure how
            // many frames an action cost.
            return drive.DriveCommunication.GetHMICounter((int)HMI.HMIMain.DiagnosticCounter.FramesSent);
        }
    }

    public class DriveOnlineTests : DriveOnlineTestBase
    {
        [Theory]
        [InlineData(true, "COM7")]
        [InlineData(false, "127.0.0.1:10001")]
        public void ConnectsAndDisconnects(bool serial, string linkName)
        {
            CommunicationSettings settings = new CommunicationSettings();
            Assert.Contains("COM7", settings.GetSerialPortNames());
            Assert.Equal("Stand-in Mondeo drive (COM7)", settings.GetSerialPortFriendlyName("COM7"));
            Assert.Contains(115200, settings.GetAvailableBaudrates());

            Drive drive = Connect(true, serial);
            Assert.True(drive.IsOnline);
            Assert.Equal(1, drive.Mode);
            Assert.Equal(1, drive.CommunicationManager.GetCommunicationMode());
            // The link name is the COM port for serial and "IP:port" for Ethernet, as the two data
            // rows give. The link in use reports 0 and an unused port reports 1; after GoOffline
            // the same link also reports 1, and Mode falls from 1 to -1.
            Assert.Equal(0, drive.CommunicationManager.GetDataLinkStatus(linkName));
            Assert.Equal(1, drive.CommunicationManager.GetDataLinkStatus("COM8"));

            Assert.True(drive.GoOffline());
            Assert.False(drive.IsOnline);
            Assert.Equal(-1, drive.Mode);
            Assert.Equal(1, drive.CommunicationManager.GetDataLinkStatus(linkName));
        }

        [Fact]
        public void IdentifiesTheMondeoDrive()
        {
            // Identification alone is needed here, so the drive stays offline and no status poll
            // interferes.
            Drive drive = Connect(false);

            TargetInfo info = drive.CommunicationSettings.Info;
            Assert.Equal(new object[] { "Stand-in Mondeo drive", 100, DriveModel.Mondeo, "M100", (ushort)1 },
                new object[] { info.DriveName, info.DriveModelType, drive.CommunicationSettings.Model, info.MCode, info.DeviceType });
            MondeoIdentification id = info.MondeoVersionInfos;
            Assert.Equal(new[] { "VSP100", "2.4.0", "RC3", "Stand-in system software", "1", "100", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "APP100", "1.0.3", "stand-in", "SN-100-0042" },
                new[] { id.SWPackageID, id.SWPackageVersion, id.SWPackageRC, id.SWPackageName, id.CurrentApplicationNumber, id.CurrentLanguageNumber, id.UUID, id.ApplicationID, id.ApplicationRevision, id.CompiledBy, id.SerialNumber });

            List<DriveInfoItem> infos = new List<DriveInfoItem>
            {
                new DriveInfoItem("SW version", "", new clsID(840), false),
                new DriveInfoItem("Motor current", "", new clsMtr(4, 79, 2), false),
                new DriveInfoItem("Slot D", "", new clsID(0), false, DriveInfoItem.DriveInfoItemType.SLOTD_Name),
                new DriveInfoItem("Slot D serial", "", new clsID(0), false, DriveInfoItem.DriveInfoItemType.SLOTD_Serial),
                new DriveInfoItem("Slot E", "", new clsID(0), false, DriveInfoItem.DriveInfoItemType.SLOTE_Name),
                new DriveInfoItem("Power unit serial", "", new clsID(0), false, DriveInfoItem.DriveInfoItemType.PowerUnit_Serial)
            };
            // Only the first two items, an ID and an MTR address, go through the value read. The
            // extra-info read takes the whole list, and the expected values follow list order: two
            // values, then the slot D name and serial, the slot E name and the power-unit serial,
            // chosen by each item's type.
            drive.DriveCommunication.ReadMondeoDriveInfoValues(infos.Take(2).ToList());
            drive.DriveCommunication.ReadReadMondeoExtraInfo(infos);
            Assert.Equal(new[] { "2.4.0", "12", "OPT-IO1 I/O board", "SN-OPT-0349", "OPT-FB2 fieldbus board", "SN-PU-0339" }, infos.Select(i => i.Value));
        }

        [Fact]
        public void DriveInfoValuesAreReadOneByOneWhenTheBatchFails()
        {
            Drive drive = Connect(false);
            List<DriveInfoItem> infos = new List<DriveInfoItem>
            {
                new DriveInfoItem("Unknown", "", new clsMtr(4, 80, 99), false),
                new DriveInfoItem("Language", "", new clsMtr(170, 80, 1), false)
            };

            // In the expected outcome the first address makes the batch read fail, yet the second
            // item is still read on its own and gets "100", while only the first is marked
            // FailedToRead.
            drive.DriveCommunication.ReadMondeoDriveInfoValues(infos);

            Assert.True(infos[0].FailedToRead);
            Assert.Equal("100", infos[1].Value);
        }

        [Fact]
        public void UploadsTheParameterTreeGroupByGroup()
        {
            Drive drive = Connect();
            List<ItemGroup> roots = new List<ItemGroup>();
            List<string> ready = new List<string>();
            drive.RootGroupChangedEvent += g => roots.Add(g);
            drive.GroupReadyEvent += g => ready.Add(g.Module + "/" + g.Table);

            // With whole false the upload stops at the top level. The root holds three groups
            // (tables 101 to 103), none loaded yet, plus one item, 125, attached directly.
            bool whole = false;
            Assert.True(drive.UploadTreeFromDrive(ref whole, false));
            ItemGroup root = drive.RootGroup;
            List<ItemGroup> groups = root.Children.OfType<ItemGroup>().ToList();
            Assert.Equal(new[] { "101", "102", "103" }, groups.Select(g => g.Table.ToString()));
            Assert.Equal(new[] { "Basic settings", "Motor", "Monitor" }, groups.Select(g => Text(g, "Text")));
            Assert.All(groups, g => Assert.False(g.GroupLoadedFromDrive));
            Assert.Equal(125, root.Children.OfType<Item>().Single().ItemID);

            // Loading one group fills only that group; RootGroupCompletelyLoaded stays false until
            // LoadUnloadedGroupsFromDrive loads the others.
            Assert.True(drive.LoadGroupFromDrive(groups[0], ref whole, false));
            Item minimum = groups[0].Children.OfType<Item>().First();
            Assert.Equal(new[] { "101", "Minimum frequency", "0", "0", "32000", "Hz" },
                new[] { minimum.ItemID.ToString(), Text(minimum, "Text"), Value(minimum), Text(minimum, "Min"), Text(minimum, "Max"), Text(minimum, "UnitText") });
            Assert.False(drive.RootGroupCompletelyLoaded);
            whole = true;
            Assert.True(drive.LoadUnloadedGroupsFromDrive(ref whole, false));
            Assert.True(drive.RootGroupCompletelyLoaded);
            // The IDs are flattened across the three groups in group order, and item 1 must hold
            // 2500 after the full load.
            Assert.Equal(new[] { 101, 102, 113, 1, 3 }, groups.SelectMany(g => g.Children.OfType<Item>()).Select(i => i.ItemID));
            Assert.Equal("2500", Value(ItemByID(drive, 1)));

            ConvPairTable pairs = null;
            // The upload also filled the conversion-pair table at module 4, table 200. Entry 1's
            // text and the visible locks of entries 1 and 0 are checked.
            Assert.True(drive.ConvPairTableStorage.GetConvPairTable(4, 200, ref pairs));
            string text = null;
            Assert.True(pairs.GetText(1, ref text));
            Assert.Equal(new[] { "Fieldbus", "1", "0" }, new[] { text, pairs.GetVisibleLock(1), pairs.GetVisibleLock(0) });
            Assert.Same(root, roots.Single());
            // RootGroupChangedEvent fires exactly once, with the same root object. GroupReadyEvent
            // fires for the top table 4/100 first, then for each group in load order.
            Assert.Equal(new[] { "4/100", "4/101", "4/102", "4/103" }, ready);
        }

        [Fact]
        public void ReadsAndWritesParameterValues()
        {
            Drive drive = Upload(Connect());
            Item maximum = ItemByID(drive, 102);
            Item minimum = ItemByID(drive, 101);
            byte status = 255;

            maximum.SetValue("4500");
            Assert.True(drive.WriteValue(maximum, true, ref status));
            minimum.SetValue("100");
            Assert.True(drive.WriteValue(minimum, false, ref status));
            maximum.SetValue("0");
            // The local value of 102 is cleared to "0" before the read, so "4500" afterwards can
            // only have come back from the drive. Min is read from the attribute's own value.
            Assert.True(drive.ReadValue(maximum, true));

            Assert.Equal(new[] { "4500", "0" }, new[] { Value(maximum), Convert.ToString(Attribute(maximum, "Min").Value) });
            List<string> values = null;
            // Monitor reads take MTR addresses and return the values as strings in request order.
            Assert.True(drive.ReadValuesToMonitor(new List<clsMtr> { new clsMtr(4, 79, 1), new clsMtr(4, 1, 1) }, ref values));
            Assert.Equal(new[] { "2500", "100" }, values);
            string single = null;
            Assert.False(drive.ReadValueToMonitor(101, ref single)); // by ID for micro drives only
        }

        [Fact]
        public void RefusedWritesReportTheDriveStatusAndKeepTheValue()
        {
            Drive drive = Upload(Connect());
            Item maximum = ItemByID(drive, 102);
            Item current = ItemByID(drive, 113);
            // The baseline is taken before the writes because the log keeps DRIVE6 events from
            // earlier tests.
            int refusals = EventCount("DRIVE6");
            byte status = 0;

            maximum.SetValue("32001");
            // A refused write returns false and puts the drive's status byte into status: 75 for
            // 32001 on item 102, and 13 for 40 on item 113.
            Assert.False(drive.WriteValue(maximum, true, ref status));
            Assert.Equal(75, status);
            current.SetValue("40");
            Assert.False(drive.WriteValue(current, false, ref status));
            Assert.Equal(13, status);
            maximum.SetValue("abc");
            // This write passes an extra true and non-numeric text. It fails too, but the final
            // count expects only two more DRIVE6 events, so it adds none.
            Assert.False(drive.WriteValue(maximum, true, ref status, true));

            // Reading back gives the drive's previous values, 5000 and 38, showing that refused
            // writes leave the drive unchanged.
            Assert.True(drive.ReadValue(maximum, false));
            Assert.True(drive.ReadValue(current, false));
            Assert.Equal(new[] { "5000", "38" }, new[] { Value(maximum), Value(current) });
            Assert.Equal(refusals + 2, EventCount("DRIVE6"));
        }

        [Fact]
        public void StatusThreadReportsTheMotorStatusAndProcessDataReachesTheDrive()
        {
            Drive drive = Connect();
            ManualResetEvent changed = new ManualResetEvent(false);
            // The handler only sets the event. The status thread started by GoOnline raises
            // DriveStatusChanged, and the test waits up to five seconds for the first poll.
            drive.DriveStatusChanged += d => changed.Set();

            Assert.True(changed.WaitOne(5000));
            // Each value, including the data logger status word 18, is taken from the status the
            // first poll stored.
            Assert.Equal(new object[] { 1, 2, 2, "9", "1210", 1, 15.0, 4, 0x20000009u, (ushort)18 },
                new object[] { drive.GetMotorRunning(), drive.GetMotorDirection(), drive.GetFault(), drive.GetFaultCodeText(), drive.GetFaultIDText(),
                    drive.GetAlarm(), drive.GetSpeedReference(), drive.GetControlPlace(), drive.GetStatusWord(), drive.GetDataLoggerStatus().Value.StatusWord });

            Assert.True(drive.WriteProcessData(1, 1, new byte[] { 0, 0, 3, 1 }));
            // GetMotorStatus polls once more directly, so the effect of the process-data write is
            // read without waiting for the thread. The write with first argument 3 is refused.
            Assert.True(drive.GetMotorStatus());
            Assert.Equal(new object[] { 2, 1, 1, true }, new object[] { drive.GetMotorRunning(), drive.GetMotorDirection(), drive.GetControlPlace(), drive.GetPCControl() });
            Assert.False(drive.WriteProcessData(3, 1, new byte[4]));
        }

        /// <summary>
        /// Uploads the faults of one kind and lists them as "code text active".
        /// </summary>
        private static string[] Faults(Drive drive, Drive.FaultType type)
        {
            bool whole = true;
            // Results land in FaultGroup, which is read straight afterwards. A missing attribute
            // adds an empty string, because null concatenates as empty.
            drive.UploadFaultsFromDrive(type, ref whole);
            return drive.FaultGroup.Children.OfType<Item>().Select(i => Text(i, "MenuCode") + " " + Text(i, "Text") + " " + Text(i, "MenuActive")).ToArray();
        }

        [Fact]
        public void UploadsAndClearsFaults()
        {
            Drive drive = Connect();

            Assert.Equal(new[] { "9 Undervoltage 1" }, Faults(drive, Drive.FaultType.Active));
            Assert.Equal(new[] { "1 Overcurrent 0", "16 Motor overtemperature 0" }, Faults(drive, Drive.FaultType.History));
            drive.ClearActiveFaultsFromDrive();
            Assert.Empty(Faults(drive, Drive.FaultType.Active));
            // After ClearActiveFaultsFromDrive empties the active list, the direct clear on
            // DriveCommunication still succeeds, and All still returns three entries. Only
            // ClearFaultHistoryFromDrive empties the history.
            Assert.True(drive.DriveCommunication.ClearActiveFaults(DriveModel.Mondeo));
            Assert.Equal(3, Faults(drive, Drive.FaultType.All).Length);
            drive.ClearFaultHistoryFromDrive();
            Assert.Empty(Faults(drive, Drive.FaultType.History));
        }

        [Fact]
        public void ATableMissingFromTheColumnIndexLendsNoLayoutToTablesWithoutTitle()
        {
            // Only this test's copy of Mondeo.xml is edited, before connecting. The titlePtr
            // column gets another type and a size, and a row for module 6, table 301 with an empty
            // titlePtr is added after the 339/1501 row. Replace does nothing when its text is
            // absent, so the edits work only while the shipped file contains these strings
            // exactly.
            string device = Path.Combine(m_folder, "Devices", "Mondeo.xml");
            File.WriteAllText(device, File.ReadAllText(device)
                .Replace("<Column Name=\"titlePtr\" Type=\"6\" />", "<Column Name=\"titlePtr\" Type=\"9\" Size=\"8\" />")
                .Replace("<Row Table_MODULE=\"339\" Table_TABLE=\"1501\" titlePtr=\"1\" />", "<Row Table_MODULE=\"339\" Table_TABLE=\"1501\" titlePtr=\"1\" /><Row Table_MODULE=\"6\" Table_TABLE=\"301\" titlePtr=\"\" />"));
            Drive drive = Connect();

            // The expectation is that active faults upload exactly as with the unedited file.
            Assert.Equal(new[] { "9 Undervoltage 1" }, Faults(drive, Drive.FaultType.Active));
        }

        [Fact]
        public void DataLoggerPollsItsStatusAndItsSignalsAreValidated()
        {
            Drive drive = Connect(false);
            DLObjectInterface logger = drive.GetDataLoggerInstance();
            DLSettings settings = new DLSettings();
            // Valid signals are item 102, MTR 4:79:2, variable MotorCurrent and RAM 0x2000. ID
            // 999, an unknown variable name and the two-part MTR "4:80" are expected back as
            // invalid, in the order they were added.
            settings.Signals.Add(new DLSignal("102", SignalCategoryType.ID, ""));
            settings.Signals.Add(new DLSignal("4:79:2", SignalCategoryType.MTR, ""));
            settings.Signals.Add(new DLSignal("MotorCurrent", SignalCategoryType.VariableName, ""));
            settings.Signals.Add(new DLSignal("0x2000", SignalCategoryType.RAM, ""));
            settings.Signals.Add(new DLSignal("999", SignalCategoryType.ID, ""));
            settings.Signals.Add(new DLSignal("NoSuchSignal", SignalCategoryType.VariableName, ""));
            settings.Signals.Add(new DLSignal("4:80", SignalCategoryType.MTR, ""));

            List<DLSignal> invalid;
            Assert.False(drive.DriveCommunication.ValidateDataLoggerSettingSignals(settings, out invalid));
            Assert.Equal(new[] { "999", "NoSuchSignal", "4:80" }, invalid.Select(s => s.Signal));
            // The logger polls its own status, since the drive is offline. The loop waits up to 30
            // × 100 ms = 3 s for Status to become non-null.
            for (int i = 0; i < 30 && logger.Status == null; i++)
                Thread.Sleep(100);
            Assert.Equal(18, logger.Status.Value.StatusWord);
            // Repeated calls return the same logger instance.
            Assert.Same(logger, drive.GetDataLoggerInstance());
        }

        [Fact]
        public void UsedTablesAreSavedAsAPackageThatServesTheNextConnection()
        {
            // The first drive uploads the whole tree with stored true, and its frame count is the
            // cost of getting every table from the drive.
            Drive first = Upload(Connect(false), true);
            uint fromDrive = Frames(first);
            first.GoOffline();
            string identification = null;
            // The package is saved in the background after GoOffline. The loop polls up to 50 ×
            // 100 ms for an Identification.xml anywhere under the store, then waits 200 ms more
            // before checking that table 4/1.vbn sits beside it.
            for (int i = 0; i < 50 && identification == null; i++)
            {
                Thread.Sleep(100);
                identification = Directory.Exists(PackageManager.StoreFolder)
                    ? Directory.GetFiles(PackageManager.StoreFolder, "Identification.xml", SearchOption.AllDirectories).FirstOrDefault() : null;
            }
            Assert.NotNull(identification);
            Thread.Sleep(200);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(identification), "4", "1.vbn")));

            Drive second = Connect(false);
            // Frames are counted after identification, so only the upload is measured. It must
            // cost under a third of the first upload; for example, with 300 frames from the drive,
            // fewer than 100.
            uint identifying = Frames(second);
            Upload(second, true);

            // Dump lists every element in pre-order with type, address and name=value, so the
            // lists match only when both trees agree in shape, order and values.
            Assert.Equal(Dump(first.RootGroup), Dump(second.RootGroup));
            Assert.True(Frames(second) - identifying < fromDrive / 3, (Frames(second) - identifying) + " frames, " + fromDrive + " from the drive");
        }

        private static List<string> Dump(ItemGroup root)
        {
            return All(root).Select(e => e.GetType().Name + " " + e.Module + "/" + e.Table + "/" + e.Row + " "
                + (e is ItemAttribute ? ((ItemAttribute)e).Name + "=" + ((ItemAttribute)e).Value : e is AttributeValue ? ((AttributeValue)e).Name + "=" + ((AttributeValue)e).Value : "")).ToList();
        }

        [Fact]
        public void SetFileCommunicationServesTablesFromAVcxPackage()
        {
            // The .vcx is a zip holding Package.xml, which lists one file, and that file at
            // Tables/100.vbn.
            string vcx = Path.Combine(m_folder, "menu.vcx");
            List<VBNColumn> columns = new List<VBNColumn>
            {
                new VBNColumn { Name = "Var_MODULE", IECType = 3, Size = 2 },
                new VBNColumn { Name = "Var_TABLE", IECType = 3, Size = 2 },
                new VBNColumn { Name = "Var", IECType = 3, Size = 2 }
            };
            // The table has three 2-byte columns, and the byte array is its data; the expected
            // result of loading it is a single child group, 4/150.
            byte[] menu = new VBNFile(100, new VBNHeader(1, 6, columns, 3, 1), new byte[] { 0, 0, 150, 0, 0, 0 }).GetAsBinary();
            // Disposing the ZipOutputStream finishes the archive and closes the file before
            // VCXPackage opens it.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(vcx)))
            {
                foreach (KeyValuePair<string, byte[]> entry in new Dictionary<string, byte[]>
                {
                    { "Package.xml", System.Text.Encoding.UTF8.GetBytes("<Package><File Path=\"Tables/100.vbn\" PathOnDrive=\"\" /></Package>") },
                    { "Tables/100.vbn", menu }
                })
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    zip.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            Drive drive = Connect();
            drive.DriveCommunication.SetFileCommunication(new VCXPackage(vcx));
            // The group is built directly for module 4, table 100, row 0 rather than uploaded, so
            // its content has to come from the package.
            ItemGroup group = new ItemGroup(drive, 4, 100, 0);
            uint frames = Frames(drive);

            bool whole = false;
            Assert.True(drive.LoadGroupFromDrive(group, ref whole, false));

            Assert.Equal("4/150", group.Children.OfType<ItemGroup>().Select(g => g.Module + "/" + g.Table).Single());
            Assert.Single(group.Children);
            Assert.True(Frames(drive) - frames <= 4); // at most a status poll, no table request
        }

        [Fact]
        public void HMICountersCountEachFrameSentAndReceived()
        {
            Drive drive = Connect(false);
            // Rows hold the counter name in column 0 and its count in column 1. Where keeps table
            // order, so the assertions rely on the table listing FramesSent, FramesReceived,
            // MessagesReceived and Errors in that order.
            Func<uint[]> counters = () => drive.DriveCommunication.GetHMICounters().Rows.Cast<DataRow>()
                .Where(r => new[] { "FramesSent", "FramesReceived", "MessagesReceived", "Errors" }.Contains((string)r[0])).Select(r => (uint)r[1]).ToArray();
            uint[] before = counters();
            List<string> values = null;

            Assert.True(drive.ReadValuesToMonitor(new List<clsMtr> { new clsMtr(4, 79, 2) }, ref values));
            // The drive is offline, so no status poll adds frames. The good read and the rejected
            // read each send and receive one frame, giving differences of 2, 2, then one message
            // and one error.
            Assert.False(drive.ReadValuesToMonitor(new List<clsMtr> { new clsMtr(4, 79, 99) }, ref values));

            Assert.Equal(before[0], before[1]);
            Assert.Equal(new uint[] { 2, 2, 1, 1 }, counters().Zip(before, (after, was) => after - was));
            // The single-counter query must agree with the table's FramesSent.
            Assert.Equal(before[0] + 2, drive.DriveCommunication.GetHMICounter((int)HMI.HMIMain.DiagnosticCounter.FramesSent));
        }

        [Fact]
        public void StartStopAndResetCommandTheMondeoDrive()
        {
            Drive drive = Connect();
            drive.GetMotorStatus(); // counterclockwise, as the device file's status word says

            // Each command is followed by GetMotorStatus to refresh the cached status before it is
            // read. After stopping the fault value is still 2, and reset brings it to 1.
            Assert.True(drive.StartDrive());
            drive.GetMotorStatus();
            Assert.Equal(new object[] { 2, 2, 1, true }, new object[] { drive.GetMotorRunning(), drive.GetMotorDirection(), drive.GetControlPlace(), drive.GetPCControl() });
            Assert.True(drive.StopDrive());
            drive.GetMotorStatus();
            Assert.Equal(new object[] { 1, 2 }, new object[] { drive.GetMotorRunning(), drive.GetFault() });
            Assert.True(drive.ResetDrive());
            drive.GetMotorStatus();
            Assert.Equal(1, drive.GetFault());
            Assert.True(drive.CoastStopDrive());
        }

        [Fact]
        public void AMissingDriveOrABadPortFailsToConnectAndIsLogged()
        {
            int failures = EventCount("DRIVE5");
            int linkErrors = EventCount("COMM1");
            // Neither drive goes through Connect, so neither is in m_drives; the finally block
            // takes them offline itself.
            Drive noDrive = new Drive(DriveProperties.DriveType.Drive);
            noDrive.CommunicationSettings.Media = CommunicationSettings.CommunicationType.Serial;
            noDrive.CommunicationSettings.ComPort = "COM9";
            Drive badPort = new Drive(DriveProperties.DriveType.Drive);
            badPort.CommunicationSettings.Media = CommunicationSettings.CommunicationType.Ethernet;
            badPort.CommunicationSettings.IP = "127.0.0.1";
            badPort.CommunicationSettings.Port = "ten";

            try
            {
                Assert.False(noDrive.CreateCommunication());
                Assert.False(badPort.CreateCommunication());
                Assert.False(noDrive.GoOnline());
            }
            finally
            {
                noDrive.GoOffline();
                badPort.GoOffline();
            }

            // The expected totals are one more COMM1 event and three more DRIVE5 events across the
            // three failed calls.
            Assert.Equal(linkErrors + 1, EventCount("COMM1"));
            Assert.Equal(failures + 3, EventCount("DRIVE5"));
        }

        [Fact]
        public void RequestsFailAfterGoingOffline()
        {
            Drive drive = Upload(Connect());
            Item maximum = ItemByID(drive, 102);
            drive.GoOffline();
            // The baseline is taken after GoOffline, so only the failed read is counted. The
            // process-data write fails without adding a DRIVE8 event.
            int readErrors = EventCount("DRIVE8");

            Assert.False(drive.ReadValue(maximum, false));
            Assert.False(drive.WriteProcessData(1, 1, new byte[4]));
            Assert.Equal(readErrors + 1, EventCount("DRIVE8"));
        }
    }
}
