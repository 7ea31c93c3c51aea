/*
 * Checks how LANDAREN6510.LoadRecorderData turns recorder pages into CSV files: the names given to
 * state and alarm bits, the channel counts it refuses, and when a recording starts a new file.
 * Download writes the pages as the memory of one unit at address 1 and returns the CSV files
 * sorted.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BriroLio.Tests
{
    // The rules of LANDAREN6510.LoadRecorderData that turn recorder pages into CSV files
    public class RecorderTests : BusTest
    {
        private string[] Download(params byte[][] pages)
        {
            Unit("1-0001E240", pages);
            LANDAREN6510 unit = new LANDAREN6510();
            unit.Open(0);
            try
            {
                unit.Addr = 1;
                unit.LoadRecorderData(Data, name => { });
            }
            finally
            {
                unit.Close();
            }
            return CsvFiles;
        }

        [Fact]
        public void StateAndAlarmFlagsAreNamed()
        {
            ushort[] states = { 0x0000, 0x1000, 0x2000, 0x3000, 0x4000, 0x5000, 0x6000, 0x7000, 0x8000, 0x1000 };
            ushort[] alarms = { 0x1000, 0x1000, 0x2000, 0x0000, 0x0000, 0x0000, 0x0000, 0x3000, 0x0000, 0x2000 };
            // Ten samples, each SP 100.0 and PV 99.0, with state i in the top four bits of Volt
            // and alarm i in those of Curr.
            ushort[] values = Enumerable.Range(0, states.Length).SelectMany(i => new ushort[] { 1000, 990, (ushort)(states[i] | 2300), (ushort)(alarms[i] | 100) }).ToArray();

            string[] lines = File.ReadAllLines(Download(Page(1, 0, 1, values)).Single());

            // State 0 gives OFF, 1 nothing, 2 MAN, 3 and 4 TUN, 5 OVT, 6 PWR, 7 ERR, 8 ???; alarm
            // bit 0x1000 adds ALB and 0x2000 ALHL.
            Assert.Equal(new[] { "OFF ALB", "ALB", "MAN ALHL", "TUN", "TUN", "OVT", "PWR", "ERR ALB ALHL", "???", "ALHL" },
                lines.Skip(1).Select(l => l.Split(';').Last()));
        }

        [Fact]
        public void BadChannelCountsAreRejected()
        {
            Assert.Throws<LANDAREN6510.CommException>(() => Download(Page(1, 0, 0, 1000)));
            Assert.Throws<LANDAREN6510.CommException>(() => Download(Page(1, 0, 10, 1000)));
            // The follow-on packet of file 1 has two channels where its first page had one.
            Assert.Throws<LANDAREN6510.CommException>(() => Download(Page(1, 0, 1, 1000, 990, 2300, 100), Page(1, 1, 2, 1000)));
        }

        [Fact]
        public void NewFileNumberOrPacketBreakStartsANewFile()
        {
            string[] files = Download(
                Page(1, 0, 1, 1000, 990, 2300, 100),
                Page(1, 1, 1, 1000, 991, 2300, 100),
                Page(2, 0, 1, 1000, 992, 2300, 100),
                Page(2, 5, 1, 1000, 993, 2300, 100));

            // Packets 0 and 1 of file 1 join into one file, a header plus two rows; file 2 starts
            // another, and its jump from packet 0 to 5 a third.
            Assert.Equal(3, files.Length);
            Assert.Equal(3, File.ReadAllLines(files[0]).Length);
            // Two recordings end up with the same name, so one gets a " (2)" suffix; a space sorts
            // before ".", putting it at index 1.
            Assert.Equal(files[2].Replace(".csv", " (2).csv"), files[1]);
        }
    }
}
