/*
 * Checks how a CompareRows list gives each added CompareRow its state from the old and new values.
 * Equal values mean no difference and unequal values mean a difference, while a null or empty
 * value on either side means missing. Rows use the list's tooltip texts unless they bring their
 * own.
 */
using System.Linq;
using RendaNia.UIComponents;
using Xunit;

namespace DCT.Tests
{
    // CompareRow and CompareRows use no WPF type, so they load under Mono although their
    // assembly holds the CompareView window.
    public class CompareRowTests
    {
        [Fact]
        public void RowsAddedToTheDialogGetTheDefaultTooltips()
        {
            CompareRows rows = new CompareRows();
            rows.Add(new CompareRow("Speed", "10", "12"));
            rows.Add(new CompareRow("Ramp", "5", "5"));
            rows.Add(new CompareRow("Limit", "7", null));

            // A CompareRows built without arguments uses "Values differ", "No difference" and
            // "Missing".
            Assert.Equal(new[] { "Values differ", "No difference", "Missing" }, rows.Select(r => r.StateText));
        }

        [Theory]
        [InlineData("1", "1", false, false, "same")]
        [InlineData("a", "A", true, false, "diff")]
        [InlineData("1", "", true, true, "missing")]
        [InlineData(null, "1", true, true, "missing")]
        [InlineData("", "", false, true, "missing")]
        [InlineData(null, "", true, true, "missing")]
        public void StateFollowsTheValues(string oldValue, string newValue, bool differences, bool otherMissing, string state)
        {
            CompareRows rows = new CompareRows("diff", "same", "missing");
            rows.Add(new CompareRow("x", oldValue, newValue));

            Assert.Equal(differences, rows[0].Differences);
            Assert.Equal(otherMissing, rows[0].OtherMissing);
            Assert.Equal(state, rows[0].StateText);
        }

        [Fact]
        public void OwnTooltipTextsAreKept()
        {
            CompareRows rows = new CompareRows("diff", "same", "missing");
            // The "" and null tooltip arguments fall back to the list's "same" and "missing", and
            // only "own" is kept.
            rows.Add(new CompareRow("x", "1", "2", "own", "", null));

            Assert.Equal("own", rows[0].DifferenceTooltipText);
            Assert.Equal("same", rows[0].NoDifferenceTooltipText);
            Assert.Equal("missing", rows[0].MissingTooltipText);
        }
    }
}
