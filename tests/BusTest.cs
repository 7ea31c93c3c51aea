using System;
using System.IO;
using System.Linq;
using Xunit;

// FTDI_BUS is one for the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroLio.Tests
{
    // A bus folder for the FTD2XX_NET stand-in and a destination folder, in a temporary directory
    public abstract class BusTest : IDisposable
    {
        protected readonly string Bus = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly string Data;

        protected BusTest()
        {
            // Data sits inside Bus, so the recursive delete in Dispose removes both; the *.rec
            // search only lists files, so this folder is never taken for a unit.
            Data = Path.Combine(Bus, "data");
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("FTDI_BUS", Bus);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FTDI_BUS", null);
            Directory.Delete(Bus, true);
        }

        // A heating unit on the bus with its recorder memory
        protected void Unit(string name, params byte[][] pages)
        {
            File.WriteAllBytes(Path.Combine(Bus, name + ".rec"), pages.SelectMany(p => p).ToArray());
        }

        // One recorder page, recorded from 8:30:00 on 14 March every 60 s: SP, then PV, Volt, Curr per channel
        protected static byte[] Page(ushort file, ushort packet, byte channels, params ushort[] values)
        {
            byte[] page = new byte[526];
            // The first word counts the used bytes, 14 of header plus two per value: four values
            // give 22.
            BitConverter.GetBytes((ushort)(14 + 2 * values.Length)).CopyTo(page, 0);
            BitConverter.GetBytes(file).CopyTo(page, 2);
            BitConverter.GetBytes(packet).CopyTo(page, 4);
            page[6] = channels;
            page[7] = 60;
            page[9] = 30;
            page[10] = 8;
            page[11] = 14;
            page[12] = 3;
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(page, 14 + 2 * i);
            return page;
        }

        protected string[] CsvFiles
        {
            get
            {
                return Directory.GetFiles(Data, "*.csv").OrderBy(f => f).ToArray();
            }
        }
    }
}
