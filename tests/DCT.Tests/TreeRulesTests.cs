/*
 * Builds small element trees by hand to pin down the domain rules. It covers how items get their
 * display index and sorting index, and how attributes such as VisibleLock, Conceal or OptVar
 * decide visibility. It also checks that setting an item's value reaches the attributes sharing
 * that module, table and row. Finally, it checks that UndoManager restores earlier values newest
 * first.
 */
using System;
using DCTDomain;
using Xunit;

namespace DCT.Tests
{
    public class TreeRulesTests
    {
        private static ItemAttribute Attribute(Element parent, string name, object value)
        {
            // The attribute takes its parent's drive and address, so callers only supply a name
            // and a value.
            ItemAttribute attribute = new ItemAttribute(parent.Drive, parent.Module, parent.Table, parent.Row, name);
            attribute.Value = value;
            parent.AddElement(attribute);
            return attribute;
        }

        private static string UIIndex(Element element)
        {
            string index = string.Empty;
            // GetUIIndex fills a string passed by reference; the helper starts it empty and
            // returns what it becomes.
            element.GetUIIndex(ref index);
            return index;
        }

        [Fact]
        public void TreeNumbersItemsFollowsVarEditsAndUndoesThemInOrder()
        {
            Drive drive = new Drive(DriveProperties.DriveType.File);
            ItemGroup root = new ItemGroup(drive, 0, 0, 0);
            Attribute(root, "Text", "Root");
            ItemGroup motor = new ItemGroup(drive, 4, 100, 0);
            root.AddElement(motor);
            Item current = new Item(drive, 4, 101, 1);
            Item speed = new Item(drive, 4, 101, 2);
            motor.AddElement(current);
            motor.AddElement(speed);
            Item ramp = new Item(drive, 4, 100, 2);
            root.AddElement(ramp);
            ItemAttribute var = Attribute(speed, "Var", "1500");
            var.SetMTR(4, 80, 12);
            ItemAttribute actual = Attribute(speed, "ActualState", "1500");
            actual.SetMTR(4, 80, 12);
            actual.AddElement(new AttributeValue(drive, 4, 80, 12, "VarName", "P1.2"));
            ItemAttribute max = Attribute(speed, "Max", "3000");
            max.SetMTR(4, 80, 13);
            max.AddElement(new AttributeValue(drive, 4, 80, 13, "VarName", "P1.3"));
            Attribute(ramp, "VisibleLock", "1");

            // Attributes such as Text are skipped when numbering, so current is 1.1, speed 1.2,
            // ramp 2, and the root itself has no index.
            Assert.Equal(new[] { "1.1", "1.2", "2", "" }, new[] { UIIndex(current), speed.ItemIndex, UIIndex(ramp), UIIndex(root) });
            // The sorting index counts attributes too: "1" for the root, then motor at position 2
            // after the Text attribute, then speed as motor's second child, giving 1.2.2.
            Assert.Equal("1.2.2", speed.SortingIndex.Index);
            // Ramp's VisibleLock of "1" hides it, while speed has no lock and stays visible.
            Assert.Equal(new[] { true, false }, new[] { speed.Visible, ramp.Visible });

            UndoManager undo = new UndoManager();
            foreach (string value in new[] { "1600", "1700" })
            {
                object previous = null;
                // GetValue hands back the current value through ref, and that value becomes the
                // UndoEvent's previous value before the new one is written.
                Assert.True(speed.GetValue(ref previous));
                undo.AddUndoEvent(new UndoEvent(speed, previous));
                speed.SetValue(value);
            }
            // Var and ActualState share speed's MTR 4, 80, 12 and follow each edit, while Max at
            // row 13 keeps 3000.
            Assert.Equal(new object[] { "1700", "1700", "3000" }, new[] { var.Value, actual.Value, max.Value });
            // Undo works newest first: the first call restores 1600 and returns the item it
            // changed.
            Assert.Same(speed, undo.UndoEvent());
            Assert.Equal(new object[] { "1600", "1600" }, new[] { var.Value, actual.Value });
            undo.UndoEvent();
            Assert.Equal(new object[] { "1500", "1500" }, new[] { var.Value, actual.Value });
            // Two edits and two undos leave the history empty.
            Assert.False(undo.CanUndoExecute);
        }

        [Theory]
        [InlineData(true, "", "1")]
        [InlineData(false, "Faults", "1")]
        public void NumberingRestartsBelowNoIndexAndNamedGroups(bool noIndex, string defaultName, string index)
        {
            ItemGroup root = new ItemGroup(null, 0, 0, 0);
            root.AddElement(new Item(null, 4, 100, 1));
            Attribute(root, "Text", "attributes are not numbered");
            ItemGroup group = new ItemGroup(null, 4, 90, 0);
            group.NoIndex = noIndex;
            group.DefaultName = defaultName;
            root.AddElement(group);
            Item item = new Item(null, 4, 90, 1);
            group.AddElement(item);

            Assert.Equal(index, item.ItemIndex);
            Assert.Equal("1.3.1", item.SortingIndex.Index);
        }

        [Theory]
        [InlineData(100, "item", "VisibleLock", "0", true)]
        [InlineData(100, "item", "MenuVisibleLock", 2, false)]
        [InlineData(100, "item", "Attributes", "1", false)]
        [InlineData(100, "item", "MenuAttributes", "2", true)]
        [InlineData(100, "item", "Conceal", "3", false)]
        [InlineData(100, "item", "OptVar", "2", true)]
        [InlineData(100, "item", "Conceal", "x", true)]
        [InlineData(100, "group", "OptVar", "1", false)]
        [InlineData(80, "item", "Text", "var table", false)]
        public void VisibilityFollowsLocksAttributesConcealAndTheGroup(int groupTable, string holder, string name, object value, bool visible)
        {
            // Each case puts one attribute on either the item or its group. A group's OptVar of
            // "1" hides the item, as does a Text attribute when the group is in table 80. A
            // Conceal value of "x" leaves the item visible.
            ItemGroup root = new ItemGroup(null, 0, 0, 0);
            ItemGroup group = new ItemGroup(null, 4, groupTable, 0);
            root.AddElement(group);
            Item item = new Item(null, 4, groupTable, 1);
            group.AddElement(item);
            Attribute(holder == "item" ? (Element)item : group, name, value);

            Assert.Equal(visible, item.Visible);
        }

        [Fact]
        public void UndoIsRefusedWhileInProgressAndOnAnEmptyHistory()
        {
            Item item = new Item(null, 4, 101, 1);
            UndoManager undo = new UndoManager();
            undo.AddUndoEvent(new UndoEvent(item, "1"));

            // While UndoInProgress is set, CanUndoExecute is false even though there is history to
            // undo.
            undo.UndoInProgress = true;
            Assert.False(undo.CanUndoExecute);
            undo.UndoInProgress = false;
            Assert.True(undo.CanUndoExecute);
            undo.ClearBuffer();
            Assert.False(undo.CanUndoExecute);
            // Undo on an empty history throws rather than returning, and UndoEvent rejects a null
            // item or a null previous value when it is built.
            Assert.StartsWith("Failed to undo event. ", Assert.Throws<Exception>(() => undo.UndoEvent()).Message);
            Assert.Equal("Item can not be null.", Assert.Throws<Exception>(() => new UndoEvent(null, "1")).Message);
            Assert.Equal("Previous value can not be null.", Assert.Throws<Exception>(() => new UndoEvent(item, null)).Message);
        }
    }
}
