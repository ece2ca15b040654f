/*
 * Checks the drive information tree of DriveInfoManager, DriveInfoGroup and DriveInfoItem. An item
 * becomes ready once it has a value or is marked as failed to read. The tests also cover lookup by
 * ID, the order of the flat item list, the indented text written by Save, and when groups count as
 * visible.
 */
using System;
using System.IO;
using CommUtils;
using DCTDomain;
using Xunit;

namespace DCT.Tests
{
    public class DriveInfoTests
    {
        [Fact]
        public void DriveInfoTreeIsReadyOnceReadAndSavesAsIndentedText()
        {
            DriveInfoManager manager = new DriveInfoManager();
            manager.Init("Drive");
            DriveInfoItem name = new DriveInfoItem("Name", "", new clsID(101), true);
            DriveInfoGroup software = new DriveInfoGroup("Software");
            DriveInfoGroup power = new DriveInfoGroup("Power unit");
            DriveInfoItem version = new DriveInfoItem("Version", "", new clsID(102), true);
            DriveInfoItem serial = new DriveInfoItem("Serial", "", new clsMtr(4, 79, 3), true, DriveInfoItem.DriveInfoItemType.PowerUnit_Serial);
            manager.RootDriveInfoGroup.AddElement(software);
            manager.RootDriveInfoGroup.AddElement(name);
            software.AddElement(version);
            software.AddElement(power);
            power.AddElement(serial);

            // The tree is not ready while any item still has no value and no read failure.
            Assert.False(manager.IsReady);
            name.Value = "Pump 1";
            manager.GetDriveInfo(102).Value = "2.3";
            serial.FailedToRead = true;
            Assert.True(manager.IsReady);
            // DriveInfos lists items depth first in the order they were added: the Software
            // group's Version, then the Power unit's Serial, and only then the root's Name.
            Assert.Equal(new[] { version, serial, name }, manager.DriveInfos);
            // An ID that is not in the tree throws a plain Exception rather than returning null.
            Assert.Equal("DriveInfo, id 103 not found.", Assert.Throws<Exception>(() => manager.GetDriveInfo(103)).Message);

            string path = Path.Combine(Path.GetTempPath(), "dct-di-" + Guid.NewGuid() + ".txt");
            manager.Save(path);
            // Each item line is indented like the name of the group that holds it, and empty lines
            // close the groups; the Serial has no value, so its line ends after "Serial: ".
            Assert.Equal("Drive\n\tSoftware\n\tVersion: 2.3\n\t\tPower unit\n\t\tSerial: \n\n\nName: Pump 1\n\n",
                File.ReadAllText(path).Replace(Environment.NewLine, "\n"));
        }

        [Theory]
        [InlineData(0, DriveInfoItem.DriveInfoItemType.Normal, true)]
        [InlineData(0, DriveInfoItem.DriveInfoItemType.SLOTD_Name, false)]
        [InlineData(-1, DriveInfoItem.DriveInfoItemType.Normal, false)]
        public void OnlyNormalItemsWithoutAnIDAreReadyAtOnce(int id, DriveInfoItem.DriveInfoItemType type, bool ready)
        {
            // A negative id builds a plain clsMtr instead of a clsID.
            clsMtr mtr = id >= 0 ? new clsID(id) : new clsMtr(4, 79, 0);

            // Only a Normal item with ID 0 counts as ready from the start.
            Assert.Equal(ready, new DriveInfoItem("Info", "", mtr, true, type).IsReady);
        }

        [Fact]
        public void GroupsShowOnlyWhenAnItemBelowWasRead()
        {
            DriveInfoGroup root = new DriveInfoGroup("Drive");
            DriveInfoGroup slot = new DriveInfoGroup("Slot D");
            DriveInfoItem empty = new DriveInfoItem("Name", "", new clsID(1), true);
            DriveInfoItem failed = new DriveInfoItem("Serial", "", new clsID(2), true);
            root.AddElement(empty);
            root.AddElement(slot);
            slot.AddElement(failed);
            failed.Value = "X1";
            failed.FailedToRead = true;
            // A value on an item marked failed does not make its groups visible, and an item with
            // no value does not either.
            Assert.False(root.ContainsVisibleElements());

            failed.FailedToRead = false;
            empty.FailedToRead = false;
            Assert.Equal(new[] { true, false }, new[] { root.ContainsVisibleElements(), failed.FailedToRead });
            // Clearing FailedToRead takes effect on the item that has a value but not on the one
            // without.
            Assert.True(empty.FailedToRead);
        }
    }
}
