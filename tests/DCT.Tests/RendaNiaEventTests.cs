/*
 * Checks the process-wide event log: events built from a definition text plus a formatted
 * exception message end up in EventStorage.Events with their drive name and type. Only
 * AddAndReport raises EventReported. AddEvent calls from many threads at once lose no entries.
 * Because the log is shared, each test picks out its own events by their text rather than by count
 * or position.
 */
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
            // The list is locked because other tests can report events while this handler is
            // subscribed.
            Action<DCTEvent> handler = e => { lock (handedOn) handedOn.Add(e); };
            EventStorage.EventReported += handler;
            try
            {
                // The concatenation must give the exact string asserted below, so a change to
                // either piece shows up there.
                string added = EventDefinitionManager.GetDefinitionText("DRIVE5") + EventDefinitionManager.FormatException("port busy");
                EventStorage.AddEvent(new DCTEvent(added, "Drive A", DCTEvent.EventType.TreeLoading));
                // A new Guid makes this text unique in the shared log, so Single below cannot
                // match an event left by an earlier run.
                string reported = EventDefinitionManager.GetDefinitionText("COMM1") + EventDefinitionManager.FormatException("no device " + Guid.NewGuid());
                EventStorage.AddAndReport(new DCTEvent(reported, DCTEvent.EventType.Error));

                Assert.Equal("Failed to open communication with the drive: port busy", added);
                DCTEvent[] log = EventStorage.Events;
                // Last rather than Single, because this text has no Guid and would be added again
                // by another run in the same process.
                DCTEvent first = log.Last(e => e.Text == added);
                Assert.Equal("Drive A", first.DriveName);
                Assert.Equal(DCTEvent.EventType.TreeLoading, first.Type);
                DCTEvent second = log.Single(e => e.Text == reported);
                // The constructor without a drive name leaves DriveName empty rather than null.
                Assert.Equal(string.Empty, second.DriveName);
                Assert.Equal(DCTEvent.EventType.Error, second.Type);
                // Only AddAndReport hands the event on.
                Assert.Equal(new[] { second }, handedOn.Where(e => e.Text == added || e.Text == reported));
            }
            finally
            {
                // Unsubscribing in finally stops this handler from collecting later tests' events,
                // even when an assertion fails.
                EventStorage.EventReported -= handler;
            }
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

            // Eight threads of 500 adds give 4000 events with this tag; any fewer means entries
            // were lost under contention.
            Assert.Equal(4000, EventStorage.Events.Count(e => e.Text == tag));
        }
    }
}
