/*
 * Checks identification records: equality that skips fields marked not comparable, the ToString
 * layout, catalogue lookups for module-list RAM addresses and fixed ID/index pairs, comparing from
 * two threads at once, and refusing to match records whose set fields differ.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DCTDomain;
using DeviceScan;
using Xunit;

namespace DCT.Tests
{
    public class IdentificationTests
    {
        private static MondeoIdentification Mondeo(string version, string language)
        {
            MondeoIdentification id = new MondeoIdentification();
            id.SWPackageID = "S1";
            id.SWPackageVersion = version;
            id.CurrentLanguageNumber = language;
            return id;
        }

        [Fact]
        public void RecordsCompareOnComparableValuesAndTheCatalogueGivesAddressesAndPairs()
        {
            List<FixedIDIndexPair> pairs = new List<FixedIDIndexPair> { new FixedIDIndexPair { ID = 102, Type = 'P', Index = "1.1" } };
            // Tables is static, so this list stays registered under key 1 for the rest of the run.
            FixedIDIndexPairDictionary.Tables[1] = pairs;

            // Only CurrentLanguageNumber differs, and ToString marks it Comparable:False, so
            // Compare still returns true; a different version does count.
            Assert.True(Mondeo("2.0", "100").Compare(Mondeo("2.0", "101")));
            Assert.False(Mondeo("2.0", "100").Compare(Mondeo("2.1", "100")));
            // Only the three properties Mondeo sets appear; unset ones such as ApplicationID are
            // left out.
            Assert.Equal("DCTDomain.MondeoIdentification" + Environment.NewLine
                + "SWPackageID, Value:S1, Comparable:True" + Environment.NewLine
                + "SWPackageVersion, Value:2.0, Comparable:True" + Environment.NewLine
                + "CurrentLanguageNumber, Value:100, Comparable:False" + Environment.NewLine, Mondeo("2.0", "100").ToString());
            Assert.Equal(0x2000u, new TargetInfo(10, "Micro", "", "", "M010", 1).GetModuleListRAMAddress());
            // The static overload returns null for the unknown M100 code rather than throwing.
            Assert.Null(TargetInfo.GetModuleListRAMAddress("M100", 1));
            // The Custom target gets back the very list stored above; the Micro target has no
            // entry and gets null.
            Assert.Same(pairs, FixedIDIndexPairDictionary.GetPairs(new TargetInfo(20, "Custom", "", "", "M020", 7)));
            Assert.Null(FixedIDIndexPairDictionary.GetPairs(new TargetInfo(10, "Micro", "", "", "M010", 1)));
        }

        [Fact]
        public void RecordsCompareEachOtherFromTwoThreadsAtOnce()
        {
            MondeoIdentification first = Mondeo("2.0", "100");
            MondeoIdentification second = Mondeo("2.0", "101");
            // The barrier releases both tasks together, so the two Compare loops overlap instead
            // of running one after the other.
            Barrier start = new Barrier(2);
            Func<MondeoIdentification, MondeoIdentification, Task> compare = (a, b) => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                for (int i = 0; i < 1000000; i++)
                    Assert.True(a.Compare(b));
            }, TaskCreationOptions.LongRunning);

            // WaitAll returns false if a loop still runs after 20 seconds, as on a deadlock; a
            // failed assertion inside a task surfaces as an AggregateException from WaitAll.
            Assert.True(Task.WaitAll(new[] { compare(first, second), compare(second, first) }, 20000));
        }

        [Fact]
        public void RecordsOfDifferentSizeNeverMatch()
        {
            MicroIdentification first = new MicroIdentification { APISWVersion = "A" };
            // Setting Time, even to an empty string, gives second one more set field than first,
            // so they match in neither direction.
            MicroIdentification second = new MicroIdentification { APISWVersion = "A", Time = "" };

            Assert.False(first.Compare(second));
            Assert.False(second.Compare(first));
        }
    }
}
