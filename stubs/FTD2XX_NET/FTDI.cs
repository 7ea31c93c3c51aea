// Stand-in for FTDI's FTD2XX_NET wrapper, its D2XX USB driver, the USB to RS485
// adapter and the LANDAREN6510 heating units on its bus, which cannot be had here.
// Only the members that LANDAREN6510 calls. The adapter is there when the
// environment variable FTDI_BUS names a folder; each unit on the bus is a file
// <address>-<serial in hex>.rec in it holding the unit's recorder memory.
// On Windows with the real adapter, FTDI's own FTD2XX_NET.dll takes its place.
using System;
using System.Collections.Generic;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public enum FT_FLOW_CONTROL : ushort
        {
            FT_FLOW_NONE = 0x0000
        }

        public enum FT_PURGE : uint
        {
            FT_PURGE_RX = 0x01
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
        }

        private const string Description = "LANDAREN6510 Bus";
        private const int PageSize = 526;                   // One recorder memory page

        // Parameter values written to the units, kept while the program runs
        private static Dictionary<string, ushort> parameters = new Dictionary<string, ushort>();

        private string bus = null;                          // Folder of the opened bus
        private Queue<byte> answer = new Queue<byte>();     // Answer bytes waiting for Read

        // Bus folder, when the adapter is plugged in
        private static string Bus
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("FTDI_BUS");
                return (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) ? folder : null;
            }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            // At most one device is ever reported here, where the real GetNumberOfDevices counts
            // every FTDI device attached.
            devCount = (Bus == null) ? 0U : 1U;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (Bus == null || devicelist.Length < 1)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            devicelist[0] = new FT_DEVICE_INFO_NODE { Description = Description };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return (description == Description) ? OpenByIndex(0) : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            bus = (index == 0) ? Bus : null;
            answer.Clear();
            return (bus == null) ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            bus = null;
            answer.Clear();
            return FT_STATUS.FT_OK;
        }

        // Line settings: the bus has no line to set up
        public FT_STATUS SetBaudRate(uint baudRate)
        {
            // The rate is ignored here, where the real SetBaudRate sets the adapter's line speed;
            // only whether the bus is open decides the status.
            return Status;
        }

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return Status;
        }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowControl, byte xon, byte xoff)
        {
            return Status;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return Status;
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            // Timeouts are ignored: Read here returns at once with whatever is queued, where the
            // real Read waits up to the read timeout for the bytes asked.
            return Status;
        }

        public FT_STATUS Purge(FT_PURGE purgeMask)
        {
            answer.Clear();
            return Status;
        }

        private FT_STATUS Status
        {
            get
            {
                return (bus == null) ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
            }
        }

        // Request frame [address][function][data][checksum]; the addressed unit queues its answer
        public FT_STATUS Write(byte[] data, int count, ref uint written)
        {
            written = 0;
            if (bus == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            written = (uint)count;
            if (count < 4 || Sum(data, count) != 0xFFFF)
                return FT_STATUS.FT_OK;
            string[] unit = Directory.GetFiles(bus, data[0] + "-*.rec");
            if (unit.Length == 0)
                return FT_STATUS.FT_OK;

            byte func = data[1];
            ushort arg = (count >= 6) ? BitConverter.ToUInt16(data, 2) : (ushort)0;
            string key = unit[0] + ":" + arg;
            byte[] reply = new byte[0];
            ushort error = 0;
            switch (func)
            {
                case 0x00:                                  // DeviceID: Device, Version, HW, SW, serial number
                    reply = new byte[] { 0x65, 0x10, 0x01, 0x01, 0, 0, 0, 0 };
                    string serial = Path.GetFileNameWithoutExtension(unit[0]);
                    BitConverter.GetBytes(Convert.ToUInt32(serial.Substring(serial.IndexOf('-') + 1), 16)).CopyTo(reply, 4);
                    break;
                case 0x01:                                  // ReadPar
                    ushort value;
                    parameters.TryGetValue(key, out value);
                    reply = BitConverter.GetBytes(value);
                    break;
                case 0x02:                                  // WritePar
                    parameters[key] = BitConverter.ToUInt16(data, 4);
                    break;
                case 0x0B:                                  // RecRead: one page of the recorder memory
                    byte[] memory = File.ReadAllBytes(unit[0]);
                    reply = new byte[PageSize];
                    if (arg * PageSize >= memory.Length)
                        error = 4;                          // NoneData
                    else
                        Array.Copy(memory, arg * PageSize, reply, 0, Math.Min(PageSize, memory.Length - arg * PageSize));
                    break;
                case 0x0C:                                  // RecErase
                    File.WriteAllBytes(unit[0], new byte[0]);
                    break;
                default:
                    error = 1;                              // Func
                    break;
            }

            // Error answer: the function with its top bit set, then the error code
            if (error != 0)
            {
                reply = BitConverter.GetBytes(error);
                func |= 0x80;
            }
            byte[] frame = new byte[reply.Length + 4];
            frame[0] = data[0];
            frame[1] = func;
            reply.CopyTo(frame, 2);
            BitConverter.GetBytes((ushort)~Sum(frame, frame.Length - 2)).CopyTo(frame, frame.Length - 2);
            foreach (byte b in frame)
                answer.Enqueue(b);
            return FT_STATUS.FT_OK;
        }

        // Hands out the queued answer; nothing queued reads as the adapter's read timeout
        public FT_STATUS Read(byte[] data, uint count, ref uint read)
        {
            read = 0;
            if (bus == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            while (read < count && answer.Count > 0)
                data[read++] = answer.Dequeue();
            return FT_STATUS.FT_OK;
        }

        // One's complement sum of little-endian 16-bit words
        private static ushort Sum(byte[] data, int count)
        {
            uint sum = 0;
            for (int i = 0; i < count; i += 2)
                sum += (uint)(data[i] | (i + 1 < count ? data[i + 1] << 8 : 0));
            sum = (sum & 0xFFFF) + (sum >> 16);
            sum += sum >> 16;
            return (ushort)sum;
        }
    }
}
