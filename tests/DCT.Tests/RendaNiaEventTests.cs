using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RendaNia;
using RendaNia.EventReporting;
using Xunit;

namespace DCT.Tests
{
    // EventStorage is one log for the whole process, so each test looks for its own events.
    public class RendaNiaEventTests
    {
        [Fact]
        public void ReportedAndAddedEventsAreInTheLog()
        {
            List<DCTEvent> handedOn = new List<DCTEvent>();
            Action<DCTEvent> handler = e => { lock (handedOn) handedOn.Add(e); };
            EventStorage.EventReported += handler;
            try
            {
                string added = EventDefinitionManager.GetDefinitionText("DRIVE5") + EventDefinitionManager.FormatException("port busy");
                EventStorage.AddEvent(new DCTEvent(added, "Drive A", DCTEvent.EventType.TreeLoading));
                string reported = EventDefinitionManager.GetDefinitionText("COMM1") + EventDefinitionManager.FormatException("no device " + Guid.NewGuid());
                EventStorage.AddAndReport(new DCTEvent(reported, DCTEvent.EventType.Error));

                Assert.Equal("Failed to open communication with the drive: port busy", added);
                DCTEvent[] log = EventStorage.Events;
                DCTEvent first = log.Last(e => e.Text == added);
                Assert.Equal("Drive A", first.DriveName);
                Assert.Equal(DCTEvent.EventType.TreeLoading, first.Type);
                DCTEvent second = log.Single(e => e.Text == reported);
                Assert.Equal(string.Empty, second.DriveName);
                Assert.Equal(DCTEvent.EventType.Error, second.Type);
                // Only AddAndReport hands the event on.
                Assert.Equal(new[] { second }, handedOn.Where(e => e.Text == added || e.Text == reported));
            }
            finally
            {
                EventStorage.EventReported -= handler;
            }
        }

        [Fact]
        public void EveryCodeTheCallersUseHasAShippedText()
        {
            List<string> codes = new List<string> { "ITEM2" };
            codes.AddRange(Enumerable.Range(1, 23).Where(n => n != 14).Select(n => "COMM" + n));
            codes.AddRange(Enumerable.Range(1, 8).Select(n => "DRIVE" + n));

            foreach (string code in codes)
            {
                Assert.False(string.IsNullOrWhiteSpace(EventDefinitionManager.GetDefinitionText(code)), code);
                Assert.NotEqual(code, EventDefinitionManager.GetDefinitionText(code));
            }
            Assert.Equal("Failed to read the value of parameter ID 42", EventDefinitionManager.GetDefinitionText("COMM22").Replace("#ID#", "42"));
            // Texts the callers extend keep their trailing space.
            Assert.Equal("Failed to get the fault history address, status 3", EventDefinitionManager.GetDefinitionText("COMM7") + 3);
            Assert.Equal("COMM14", EventDefinitionManager.GetDefinitionText("COMM14"));
        }

        [Fact]
        public void GroupTextsComeFromTheShippedTexts()
        {
            Assert.Equal("Parameters", MicroDefinitionsManager.GetGroupText("0", "0"));
            Assert.Equal(string.Empty, MicroDefinitionsManager.GetGroupText("9", "9"));
        }

        [Fact]
        public void EventsAddedFromSeveralThreadsAreAllKept()
        {
            string tag = Guid.NewGuid().ToString();
            Thread[] threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 500; i++)
                    EventStorage.AddEvent(new DCTEvent(tag, "Drive " + t, DCTEvent.EventType.INFORMATION));
            })).ToArray();
            foreach (Thread thread in threads)
                thread.Start();
            foreach (Thread thread in threads)
                thread.Join();

            Assert.Equal(4000, EventStorage.Events.Count(e => e.Text == tag));
        }
    }
}
