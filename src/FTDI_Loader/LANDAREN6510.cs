/*
 * Talks to a heating-unit controller over an FTDI USB-to-RS485 adapter using a small frame
 * protocol, and turns the controller's recorder memory into CSV files. Open finds and configures
 * the adapter and must succeed before any exchange; Close releases it. Each request is built in
 * the shared tmpFrame buffer as slave address, function byte, payload and a 16-bit
 * one's-complement checksum from CSum16. Each reply is read back into that same buffer in two
 * steps: a two-byte header, then payload plus checksum. TransmitAndReceive runs this exchange for
 * parameter reads and writes and for recorder reads and erase, while GetDeviceInfo carries its own
 * copy of it. Malformed replies are retried once, and driver failures, device error replies and
 * connection faults surface as the nested exception types.
 */
using System;
using System.Threading;
using FTD2XX_NET;


namespace BriroLio
{
    /// <summary>
    /// Derives from FTDI, but every port call in this class goes through the separate _ftdi
    /// instance rather than the base object.
    /// </summary>
    class LANDAREN6510 : FTDI
    {
        // Public data types
        // =================
        
        // Object error classes

        public class CommException : Exception
        {
            /// <summary>
            /// Thrown for a malformed or mismatched reply: wrong byte count, address, function or
            /// checksum. Both exchanges retry it once. LoadRecorderData also throws it for a bad
            /// channel count.
            /// </summary>
            public CommException()
            {
            }

            public CommException(string message)
                : base(message)
            {
            }

            public CommException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Carries an error code that the device itself sent in an error reply; neither
        /// TransmitAndReceive nor GetDeviceInfo catches it, so it is never retried.
        /// </summary>
        public class DeviceException : Exception
        {
            public DeviceException(DeviceError err)
                : base("Communication error #" + err.ToString())
            {
                // The code is kept in the exception's Data dictionary under key 0, which ErrNo
                // casts back. The message shows the enum member name, or the bare number for a
                // code missing from DeviceError.
                this.Data.Add(0, err);
            }

            public DeviceError ErrNo
            {
                get {
                    return (DeviceError)this.Data[0];
                }
            }
        }

        /// <summary>
        /// Thrown when the adapter cannot be opened, when a write sends fewer bytes than asked, or
        /// when the device does not answer at all.
        /// </summary>
        public class DeviceConnectException : Exception
        {
            public DeviceConnectException()
            {
            }

            public DeviceConnectException(string message)
                : base(message)
            {
            }

            public DeviceConnectException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Thrown when an FTD2XX driver call returns a status other than FT_OK, during Open's port
        /// setup, in GetDeviceInfo and in TransmitAndReceive.
        /// </summary>
        public class FTDIException : Exception 
        {
            public FTDIException()
            {
            }

            public FTDIException(string message)
                : base(message)
            {
            }

            public FTDIException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        // Object public data types

        // Function ID
        public enum FuncID : byte                               
        {
            /// <summary>
            /// A reply echoes this byte in its second position, with bit 0x80 set when the device
            /// reports an error; TransmitAndReceive compares only the low seven bits.
            /// </summary>
            DeviceID = 0x00,                                    // Get slave device ID
            ReadPar = 0x01,                                     // Read single parameter (16 bit)
            WritePar = 0x02,                                    // Write single parameter (16 bit)
            ReadPar32 = 0x03,                                   // Read single parameter (32 bit)
            WritePar32 = 0x04,                                  // Write single parameter (32 bit)
            RemoteSP = 0x05,                                    // Remote setpoint 
            RemoteMonitor = 0x06,                               // Remote process data and configuration
            ProgLoad = 0x07,                                    // Upload program
            ProgSave = 0x08,                                    // Download program 
            ProgRead = 0x09,                                    // Read one segment
            ProgWrite = 0x0A,                                   // Write one segment
            RecRead = 0x0B,                                     // Read recorded recorder's data
            RecErase = 0x0C,                                    // Erase recorder's memory
            DflRead = 0x0D,                                     // Read default values from flash
            DflWrite = 0x0E,                                    // Write default values to flash
            DflErase = 0x0F                                     // Erase default values
        }

        // Error code
        public enum DeviceError : ushort                        
        {
            /// <summary>
            /// One of these codes arrives as the payload of an error reply and is wrapped in
            /// DeviceException. A NoneData reply ends LoadRecorderData without an error.
            /// </summary>
            None = 0x0000,                                      // No error
            Func = 0x0001,                                      // Bad function code
            Param = 0x0002,                                     // Bad parameter number
            Value = 0x0003,                                     // Bad parameter value
            NoneData = 0x0004,                                  // No recorded data
        }

        // Parameters list
        public enum ParamID : ushort                        
        {
            // Status/Control
            Error = 0x0000,                                     // Current error code
            /// <summary>
            /// Each ID travels as a little-endian 16-bit word in the payload of the ReadPar and
            /// WritePar requests built by RdParam and WrParam.
            /// </summary>
            ControlOn = 0x0001,                                 // Auto/manual control state 0/1 - Automatic/Manual
            ManualOn = 0x0002,                                  // Manual state during manual control mode 0/1 - Off/On
            ProgNo = 0x0003,                                    // Cycled programs counter
            ActSeg = 0x0004,                                    // Number of the current program segment
            ProgHold = 0x0005,                                  // Control hold 0/1
            AutoHoldEn = 0x0006,                                // Allow the automatic enter to Hold 0/1
            StartSPOn = 0x0007,                                 // Feature Start SP is on 1/0
            RampState = 0x0008,                                 // Hw-Hardware/Uw-User/Off
            CntrZoneOn = 0x0009,                                // Zone control is on 1/0

            // Segment
            INT_HPOS = 0x000A,                                  // Upper limit of possible delta SP
            INT_HNEG = 0x000B,                                  // Lower limit of possible delta SP
            QLMN_HLM = 0x000C,                                  // Quick limit upper
            QLMN_LLM = 0x000D,                                  // Quick limit lower
            TuneKeepOut = 0x000E,                               // Keep-out value for Tune
            recording = 0x000F,                                 // Recording enable/disable
            RecSample = 0x0010,                                 // Recording sample interval, sec

            // Settings
            RTCSec = 0x0011,                                    // RTC - seconds
            RTCMin = 0x0012,                                    // RTC - minutes
            RTCHour = 0x0013,                                   // RTC - hours
            RTCDay = 0x0014,                                    // RTC - day
            RTCMonth = 0x0015,                                  // RTC - month
            RTCYear = 0x0016,                                   // RTC - year from 1 to 8
            RmtBeep = 0x0017,                                   // Beep On
            RmtAddr = 0x0018,                                   // Device address
            RmtTest = 0x0019,                                   // Heater Test Upr-N Lwr-F Both-B, just flash
            CJCompOn = 0x001A,                                  // State of cold junction compensation
            RestartMode = 0x001B,                               // Auto-resume after loss of power time, sec (-1 = off)
            DispTargetSP = 0x001C,                              // Display the target SP first

            // Segments' parameters
            ElVolt = 0x0064,                                   // Voltage percentage on SCR in Hold (1-100%)
            HoldTimeSec = 0x0065,                              // Time in hold, sec
            HoldTimeMin = 0x0066,                              // Time in hold, min
            TUN_DLMN = 0x0067,                                 // Delta limit for Tune
            AlarmState = 0x0068,                               // Alarm activity flags
            AlarmBand = 0x0069,                                // Alarm band
            AlarmHi = 0x006A,                                  // High level
            AlarmLo = 0x006B,                                  // Low level

            // Recorder status
            recFile = 0x006C,                                  // Current file number from 1 to 9
            AT45Pages = 0x006D,                                // Quantity of pages in chip
            recPage = 0x006E,                                  // Current filled page of the current file
            recBytes = 0x006F,                                 // Current byte in page
            recPacket = 0x0070,                                // Packet number (528 bytes)

            PasswordL1 = 0x0071,                               // Password to connect                    (Level 1)
            PasswordL2 = 0x0072,                               // Password to program setting            (Level 2)
            PasswordL3 = 0x0073,                               // Password to PID settings               (Level 3)
            StartSP = 0x0074,                                  // Startup SP during Start SP feature     (Level 3)
        }

        // 32-bit Parameter list
        public enum Param32ID : ushort
        {
            // Status/control
            ActSP = 0x00,                                       // Actual setpoint (Celsius)
            ManualVal = 0x01,                                   // Manual value

            // Segment parameters
            Gain = 0x02,                                        // Gain
            Ti = 0x03,                                          // Integral
            Td = 0x04,                                          // Derivative
            PFactSP = 0x05,                                     // P Factor on setpoint
            CntrZone = 0x06,                                    // Control Zone

            // Settings
            TCCalMul = 0x07,                                    // Thermocouple Factor
            TCCalOfs = 0x08,                                    // Thermocouple Offset
            TCTemp = 0x09,                                      // Actual temperature from thermocouple
            CJOffset = 0x0A,                                    // Cold junction offset
            TCOffset = 0x0B,                                    // TC offset
            ER = 0x0C,                                          // Emissivity ratio

            // Segment parameters
            LMN_P = 0x0D,                                       // P-code equivalent in the interval of limits
            LMN_I = 0x0E,                                       // I-code equivalent in the interval of limits
            LMN_D = 0x0F                                        // D-code equivalent in the interval of limits
        }

        // Device data returned by command of read device ID
        public struct DeviceInfo
        {
            /// <summary>
            /// GetDeviceInfo fills Address from the locally set Addr, not from the reply. The other
            /// fields come from reply bytes 0 to 7, with the serial number read little-endian.
            /// </summary>
            public byte Address;            // Device's address
            public byte Device;             // Device code
            public byte Version;            // Device version
            public byte HW;                 // Hardware version
            public byte SW;                 // Software version
            public UInt32 SerialNum;        // Device serial number
        }

        // Recording file event
        public delegate void RecNewFile(string fileName);

        // Private data
        // ============

        private FTDI _ftdi = null;                          // D2XX FTDI component
        /// <summary>
        /// Open returns at once while this is true, so setting it by hand through Connected makes
        /// Open skip opening the port.
        /// </summary>
        private bool _connected = false;                    // Connect status
        /// <summary>
        /// Written as the first byte of every request and compared with the first byte of every
        /// reply; starts at 1.
        /// </summary>
        private byte _addr = 1;                             // Slave Modbus address

        /// <summary>
        /// Shared by every exchange for both the outgoing frame and the reply, so each call
        /// overwrites what the previous one received. The largest read is 526 recorder payload
        /// bytes plus 2 checksum bytes, which fits in 544.
        /// </summary>
        private byte[] tmpFrame = new byte[544];			// Small reception buffer

        // Constructor
        // ===========
        public LANDAREN6510()
        {
            // The FTDI object starts with no device open; Open has to run before any read or
            // write.
            _ftdi = new FTDI();
        }


        // Properties
        // ==========

        // FTDI chip
        internal FTDI FTDIChip
        {
            get
            {
                return (_ftdi);
            }
            set
            {
                // Swapping the object changes the handle that all later reads and writes use,
                // without touching Connected.
                _ftdi = value;
            }
        }

        // Connect status - public to system

        public bool Connected
        {
            get
            {
                return (_connected);
            }
            set
            {
                // Only records the flag; it neither opens nor closes the port.
                _connected = value;
            }
        }

        // Slave Modbus address - public to system

        public byte Addr
        {
            get
            {
                return (_addr);
            }
            set
            {
                // Takes effect on the next request. A reply from any other address is then
                // rejected as a frame error.
                _addr = value;
            }
        }


        // Public methods
        // ==============

        // Get available devices

        public FTDI.FT_DEVICE_INFO_NODE[] GetDevices()
        {
            // Asks the driver for the device count first and sizes the array to it, so with no
            // adapters attached the result is an empty array.
            uint devCount = 0;
            _ftdi.GetNumberOfDevices(ref devCount);
            FTDI.FT_DEVICE_INFO_NODE[] devicelist = new FTDI.FT_DEVICE_INFO_NODE[devCount];
            _ftdi.GetDeviceList(devicelist);

            return (devicelist);
        }

        // Open device
        // ------------
        public void Open(int Index)
        {
            FTDI.FT_STATUS rc;
            // Calling Open again while connected does nothing, and the existing port settings stay
            // as they are.
            if (_connected == true)
                return;

            // Tries the adapter by description "Heating unit", then "LANDAREN6510 Bus", then the
            // first device by index. Each fallback runs only when the previous attempt returned
            // FT_DEVICE_NOT_FOUND, so any other failure goes straight to the exception.
            rc = _ftdi.OpenByDescription("Heating unit");
            if (rc == FT_STATUS.FT_DEVICE_NOT_FOUND)
                rc = _ftdi.OpenByDescription("LANDAREN6510 Bus");
            if (rc == FT_STATUS.FT_DEVICE_NOT_FOUND)
                rc = _ftdi.OpenByIndex(0);
            if (rc != FT_STATUS.FT_OK)
            {
                _connected = false;
                throw new DeviceConnectException("USB to RS485 adapter is not found!\nConnect adapter and devices!");
            }
            
            Thread.Sleep(5);

            // Each setting runs only if every earlier one returned FT_OK, so rc ends up as the
            // first failing status. The port is set to 117600 baud, 8 data bits with one stop bit
            // and no parity, and no flow control.
            rc = _ftdi.SetBaudRate(117600);
            if (rc == FT_STATUS.FT_OK)
                rc = _ftdi.SetDataCharacteristics(8, 0, 0);
            if (rc == FT_STATUS.FT_OK)
                rc = _ftdi.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
            if (rc == FT_STATUS.FT_OK)
                rc = _ftdi.SetLatency(5);
            // The 5 ms latency timer and the 100 ms read timeout bound how long a Read waits, so a
            // silent device shows up as a short read instead of a hang; writes may wait up to 1000
            // ms.
            if (rc == FT_STATUS.FT_OK)
                rc = _ftdi.SetTimeouts(100, 1000);
            if (rc == FT_STATUS.FT_OK)
            {
                Thread.Sleep(5);
                _connected = true;
            }
            else
            {
                // On a setup failure the port is closed again, so a failed Open leaves no device
                // held.
                _ftdi.Close();
                _connected = false;
                throw new FTDIException("FTDI setting error: " + rc.ToString());
            }

        }

        // Close device
        // -------------
        public void Close()
        {
            // Closes whatever the driver holds and clears the flag, so the next Open runs in full.
            _ftdi.Close();
            _connected = false;
        }

        // Get device data

        // Read device info
        // -----------------
        public DeviceInfo GetDeviceInfo()
        {
            uint RdBytes = 0;
            // Two attempts in total: the first CommException or DeviceConnectException is
            // swallowed and the loop repeats, and the second is rethrown.
            int tryCount = 2;
            FTDI.FT_STATUS rc;
            // A non-OK driver status breaks out of the loop to the FTDIException at the end, with
            // no retry. A DeviceException leaves the method at once.
            for (;;)
            {
                // Drops stale bytes from the receive buffer so that the header read below sees
                // only this reply.
                _ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                Thread.Sleep(1);
                try
                {
                    tmpFrame[0] = _addr;                        //Slave address
                    tmpFrame[1] = (byte)FuncID.DeviceID;        //Function - Get device ID
                    // The request has no payload, so the checksum covers only the address and
                    // function word. With address 1 the bytes 01 00 give the word 0x0001, its
                    // inverse 0xFFFE, and the frame 01 00 FE FF.
                    BitConverter.GetBytes(CSum16(ref tmpFrame, 2)).CopyTo(tmpFrame, 2);     // Check sum

                    rc = _ftdi.Write(tmpFrame, 4, ref RdBytes);
                    if (rc != FT_STATUS.FT_OK)
                    {
                        break;
                    }

                    if (RdBytes != 4)
                        throw new DeviceConnectException("Adapter disconnected!");

                    // The reply starts with the echoed address and function byte.
                    rc = _ftdi.Read(tmpFrame, 2, ref RdBytes);
                    if (rc != FT_STATUS.FT_OK)
                    {
                        break;
                    }

                    // Zero bytes after the read timeout means nothing answered. That case is
                    // reported as a connection problem, not as a frame error.
                    if (RdBytes == 0)
                        throw new DeviceConnectException("Device do not answer! Connect it and turn it on!");

                    if (RdBytes != 2)
                        throw new CommException("Frame bytes number error!");

                    // Holds the two header bytes as a little-endian word. It seeds the checksum of
                    // the remaining bytes, so the address and function are covered too.
                    ushort RxLen = BitConverter.ToUInt16(tmpFrame, 0);       // Length of returned data with check sum (bytes)
                    if (tmpFrame[0] != Addr)
                        throw new CommException("Answer address error!");

                    if (tmpFrame[1] == (byte)FuncID.DeviceID)   
                    {
                        // A success reply carries 8 data bytes plus the 2-byte checksum, read into
                        // tmpFrame from index 0 over the header.
                        rc = _ftdi.Read(tmpFrame, 10, ref RdBytes);
                        if (rc != FT_STATUS.FT_OK)
                        {
                            break;
                        }

                        if (RdBytes != 10)
                            throw new CommException("Frame bytes number error!");

                        // When the frame is intact, the seeded sum of all words including the
                        // checksum is 0xFFFF in one's complement, which CSum16 inverts to zero.
                        if (CSum16(ref tmpFrame, 10, RxLen) != 0)
                            throw new CommException("Frame checksum error!");

                        return new DeviceInfo
                        {
                            Address = _addr,
                            Device = tmpFrame[0],
                            Version = tmpFrame[1],
                            HW = tmpFrame[2],
                            SW = tmpFrame[3],
                            SerialNum = BitConverter.ToUInt32(tmpFrame, 4)
                        };
                    }
                    else if (tmpFrame[1] == ((byte)FuncID.DeviceID | 0x80)) 
                    {
                        // An error reply (function byte 0x80) carries 4 more bytes, and the error
                        // code is taken from bytes 2 and 3 of those.
                        rc = _ftdi.Read(tmpFrame, 4, ref RdBytes);
                        if (rc != FT_STATUS.FT_OK)
                        {
                            break;
                        }

                        if (RdBytes != 4)
                            throw new CommException("Frame bytes number error!");

                        if (CSum16(ref tmpFrame, 4, RxLen) != 0)
                            throw new CommException("Frame checksum error!");

                        throw new DeviceException((DeviceError)BitConverter.ToUInt16(tmpFrame, 2));
                    }
                    // Any other function byte counts as a frame error and gets the one retry.
                    throw new CommException("Answer function error!");
                }
                catch (CommException cException)
                {
                    if (--tryCount <= 0)
                        throw cException;
                    // Before repeating, it waits, flushes whatever arrived late, and waits again,
                    // so a late reply is not taken as the next answer.
                    Thread.Sleep(90);
                    _ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    Thread.Sleep(10);
                }
                catch (DeviceConnectException dcException)
                {
                    if (--tryCount <= 0)
                        throw dcException;
                    Thread.Sleep(90);
                    _ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    Thread.Sleep(10);
                }
            }
            // Reached only through a break, so rc holds the failing driver status.
            throw new FTDIException("FTDI setting error: " + rc.ToString());
        }

        // Read recorder's data and write it into csv-files
        // -------------------------------------
        public void LoadRecorderData(string filePath, RecNewFile NewFileOn)
        {
            // Asks for recorder packets 0 to 8191 in order and writes their samples as
            // semicolon-separated rows into CSV files under filePath. Each new file's full path is
            // passed to NewFileOn, which therefore must not be null.
            byte [] rxBuff;
            ushort packNum = 0;             // Packet number counter
            System.IO.StreamWriter file = null;     // CSV-file object
            string fileName;                // File name
            ushort i0, i1, i2;
            ushort chNum;                   // Channel counter for header
            // Set from each valid packet's header.
            ushort fileNum = 65535;         // New recording file number
            ushort crFile = 0;              // Current recording file number
            ushort crPack = 0;              // Current packet number  
            // Counts packets since the current CSV began; the device's own packet number is
            // compared with it to decide whether the packet continues that CSV.
            ushort filePack = 0;            // Packet counter inside file
            byte crRecCh = 0;               // Recording channels
            byte chQnt = 0;                 // Quantity of recording channels in file
            float val0;
            float val1, val2, val3;
            ushort data, flags1, flags2;
            TimeSpan sampRate;              // Sampling rate
            DateTime datTime;               // Data's DateTime
            string tmpSTR;

       
            // Read loop
            try
            {
                do
                {
                    // Each request sends the packet number as a 2-byte payload and expects 526
                    // payload bytes. The reply stays in tmpFrame, which the code below reads
                    // directly instead of rxBuff.
                    TransmitAndReceive(FuncID.RecRead, BitConverter.GetBytes(packNum), 2, out rxBuff, 526);
                    // The payload's first word is the offset where its sample data ends. Packets
                    // whose value lies outside 14 to 528 write nothing.
                    i2 = BitConverter.ToUInt16(tmpFrame, 0);      // Number of bytes returned

                    if (i2 >= 14 && i2 <= 528)
                    {
                        // Header layout: bytes 2-3 file number, 4-5 packet number within that
                        // file, 6 channel count, 7 sample interval in seconds, and 8 to 12 the
                        // seconds, minutes, hours, day and month of the first sample.
                        fileNum = BitConverter.ToUInt16(tmpFrame, 2);    // File number
                        crPack = BitConverter.ToUInt16(tmpFrame, 4);     // Packet number
                        crRecCh = tmpFrame[6];             // Recording channels

                        // Sampling rate
                        try
                        {
                            sampRate = TimeSpan.FromSeconds(tmpFrame[7]);
                        }
                        catch
                        {
                            sampRate = TimeSpan.FromSeconds(0);
                        }

                        // Create DateTime value
                        try
                        {
                            // The header has no year, so the current year is used. An impossible
                            // day, month or time makes the constructor throw, and a fixed fallback
                            // time is used instead.
                            datTime = new DateTime(DateTime.Now.Year,
                                                    tmpFrame[12],
                                                    tmpFrame[11],
                                                    tmpFrame[10],
                                                    tmpFrame[9],
                                                    tmpFrame[8]);
                        }
                        catch
                        {
                            datTime = new DateTime(2000, 1, 1, 0, 0, 0);
                        }


                        // Find new file
                        if (file == null || fileNum != crFile || crPack != filePack)
                        {
                            crFile = fileNum;
                            filePack = 0;

                            chQnt = crRecCh;

                            // Create new file
                            if (file != null)
                            {
                                file.Flush();
                                file.Close();
                            }
                            // Picks the first free name by appending " (2)", " (3)" and so on when
                            // a CSV of that name already exists. For address 1 and file 3 the name
                            // begins "#1-0003 " followed by the first sample's date and time.
                            for (i0 = 1; ; i0++)
                            {
                                fileName = "#" + _addr.ToString("0") + '-' + fileNum.ToString("0000") + ' ' + datTime.ToString("yyyy-MM-dd H-mm") + (i0 == 1 ? "" : " (" + i0.ToString() + ")") + ".csv";
                                if (!System.IO.File.Exists(System.IO.Path.Combine(filePath, fileName)))
                                    break;
                            }
                            file = new System.IO.StreamWriter(System.IO.Path.Combine(filePath, fileName), false, System.Text.Encoding.Default);
                            NewFileOn(System.IO.Path.Combine(filePath, fileName));


                            // One channel gets unnumbered columns, and two to nine channels get
                            // PV1, Volt1, Curr1, Flags1 and so on for each channel. Zero or more
                            // than nine channels throws a CommException that is not caught here,
                            // so the read stops after the finally block closes the file.
                            if (chQnt == 1)
                                tmpSTR = "Date;Time;SP;PV;Volt;Curr;Flags";
                            else if (chQnt > 1 && chQnt <= 9)
                            {
                                tmpSTR = "Date;Time;SP";
                                for (chNum = 1; chNum <= crRecCh; chNum++)
                                    tmpSTR = tmpSTR + ";PV" + chNum.ToString() + ";Volt" + chNum.ToString() + ";Curr" + chNum.ToString() + ";Flags" + chNum.ToString();
                            }
                            else
                                throw new CommException("Recorder: Channel number error!");
                            file.WriteLine(tmpSTR);
                        }

                        // Only reachable when a packet continues the current CSV: the column count
                        // may not change within a file.
                        if (crRecCh != chQnt)
                            throw new CommException("Recorder: Channels change inside file!");


                        // Each row takes 2 bytes of setpoint plus 6 bytes per channel and is read
                        // only while it fits before offset i2. With one channel and i2 = 30, rows
                        // start at 14 and 22, and one starting at 30 would need 38, so it is not
                        // read.
                        for (i0 = 14; i0 + 2 + 6 * chQnt <= i2; )
                        {
                            // Temperature SP
                            val0 = BitConverter.ToUInt16(tmpFrame, i0) * 0.1f;
                            i0 = (ushort)(i0 + 2);
                            // The setpoint is stored in tenths, so a raw 1234 becomes 123.4. Date
                            // and time use the current culture's short date and long time formats.
                            file.Write(datTime.ToShortDateString() + ";" + datTime.ToLongTimeString() + ";" + val0.ToString("0.0"));

                            // Values
                            for (i1 = 0; i1 < chQnt; i1++)
                            {
                                // For each channel: PV in tenths, then two words whose low 12 bits
                                // hold voltage and current in tenths and whose top 4 bits hold the
                                // status and alarm flags.
                                val1 = BitConverter.ToUInt16(tmpFrame, i0) * 0.1f;
                                data = BitConverter.ToUInt16(tmpFrame, i0 + 2);
                                // Example: a raw word 0x23E8 gives 0x3E8 = 1000, written as 100.0,
                                // and leaves the status nibble 0x2000, written as MAN.
                                val2 = (data & 0x0FFF) * 0.1f;
                                flags1 = (ushort)(data & 0xF000);
                                data = BitConverter.ToUInt16(tmpFrame, i0 + 4);
                                val3 = (data & 0x0FFF) * 0.1f;
                                flags2 = (ushort)(data & 0xF000);
                                i0 = (ushort)(i0 + 6);
                                file.Write(";" + val1.ToString("0.0") + ";" + val2.ToString("0.0") + ";" + val3.ToString("0.0"));
                                tmpSTR = "";
                                // Only the status word's top nibble is tested here. Nibbles 8 to F
                                // give ???, and nibble 1 leaves the status text empty.
                                switch (flags1)
                                {
                                    case 0x7000:
                                        tmpSTR = "ERR";
                                        break;
                                    case 0x6000:
                                        tmpSTR = "PWR";
                                        break;
                                    case 0x5000:
                                        tmpSTR = "OVT";
                                        break;
                                    case 0x3000:
                                    case 0x4000:
                                        tmpSTR = "TUN";
                                        break;
                                    case 0x2000:
                                        tmpSTR = "MAN";
                                        break;
                                    case 0x1000:
                                        tmpSTR = "";
                                        break;
                                    case 0x0000:
                                        tmpSTR = "OFF";
                                        break;
                                    default:
                                        tmpSTR = "???";
                                        break;
                                }
                                // Alarm bits from the current word are appended, with a space when
                                // some status text is already there, giving for example MAN ALB
                                // ALHL.
                                if ((flags2 & 0x1000) != 0)
                                    tmpSTR = tmpSTR + (tmpSTR.Length <= 0 ? "ALB" : " ALB");
                                if ((flags2 & 0x2000) != 0)
                                    tmpSTR = tmpSTR + (tmpSTR.Length <= 0 ? "ALHL" : " ALHL");
                                file.Write(";" + tmpSTR);
                            }
                            file.WriteLine("");

                            try
                            {
                                // Each following row is one sample interval later. If the addition
                                // would overflow DateTime, the exception is swallowed and the time
                                // stays unchanged.
                                datTime += sampRate;
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Both counters advance for every packet, including ones that wrote nothing,
                    // so filePack keeps step with the packets read since the current CSV began.
                    filePack++;
                    packNum++;
                } while (packNum < 8192);
            }
            catch (DeviceException dE)
            {
                // A NoneData reply stops the read without an error. Any other device error
                // propagates after the finally block has closed the file.
                if (dE.ErrNo != DeviceError.NoneData)
                    throw dE;
            }
            finally
            {
                // Runs on success and on every exception, so the CSV being written is flushed and
                // closed whichever way the loop ends.
                if (file != null)
                {
                    file.Flush();
                    file.Close();
                    file.Dispose();
                    file = null;
                }
            }
        }

        // Erase recorder's device
        // -----------------------
        public void RecorderErase()
        {   
            byte[] rxBuff;
            // Sends the fixed word 1234 as the payload and expects a reply with no data, only the
            // checksum.
            TransmitAndReceive(FuncID.RecErase, BitConverter.GetBytes((ushort)1234), 2, out rxBuff, 0);
        }



        // Write device configuration parameter
        // ------------------------------------------
        public void WrParam(ParamID Par, ushort Val)
        {
            byte[] txData = new byte[4];
            byte[] rxData;
            // The payload is the parameter ID and then the value, both little-endian; for example,
            // setting RmtBeep to 1 sends 17 00 01 00.
            BitConverter.GetBytes((ushort)Par).CopyTo(txData, 0);   // Write parameter
            BitConverter.GetBytes(Val).CopyTo(txData, 2);           // Parameter value
            // The reply carries no data; success is the absence of an exception.
            TransmitAndReceive(FuncID.WritePar, txData, 4, out rxData, 0);
        }

        // Read device configuration parameter 
        // ----------------------------------------------
        public ushort RdParam(ParamID Par)
        {
            byte[] rxData;
            // The value sits at offset 0 of the shared buffer and is converted before any other
            // exchange can reuse it. With address 1, reading RmtAddr sends 01 01 18 00 E6 FE.
            TransmitAndReceive(FuncID.ReadPar, BitConverter.GetBytes((ushort)Par), 2, out rxData, 2);
            return BitConverter.ToUInt16(rxData, 0);
        }


        // Transmit / Receive command frame set
        // ------------------------------------


        public void TransmitAndReceive(FuncID func, byte[] txd, int txn, out byte[] rxd, int rxn)
        {
            FTDI.FT_STATUS rc;
            // Allows one repeat, and only after a CommException. Driver errors, short writes and
            // device error replies leave on the first failure.
            int tryCount = 2;
            uint bytesNo = 0;
            for (; ; )
            {
                try
                {
                    tmpFrame[0] = _addr;
                    tmpFrame[1] = (byte)func;
                    // txn bytes of txd go right after the address and function, and the checksum
                    // right after them. The frame is therefore 4 + txn bytes, and txn must not
                    // exceed txd's length.
                    if (txd != null)
                        Array.Copy(txd, 0, tmpFrame, 2, txn);
                    BitConverter.GetBytes(CSum16(ref tmpFrame, 2 + txn)).CopyTo(tmpFrame, 2 + txn); // Check sum

                    rc = _ftdi.Write(tmpFrame, 4 + txn, ref bytesNo);
                    if (rc != FT_STATUS.FT_OK)
                        throw new FTDIException("FTDI transmit error: " + rc.ToString());
                    // A write that sends fewer bytes than asked is reported as a connection
                    // problem.
                    if ((uint)(4 + txn) != bytesNo)
                        throw new DeviceConnectException("Transmit error!");
                    // Lets pending Windows Forms messages run before the blocking reads.
                    System.Windows.Forms.Application.DoEvents();
                    rc = _ftdi.Read(tmpFrame, 2, ref bytesNo);
                    if (rc != FT_STATUS.FT_OK)
                        throw new FTDIException("FTDI receive error: " + rc.ToString());
                    if (bytesNo != 2)
                        throw new CommException("Frame bytes number error!");
                    if (tmpFrame[0] != _addr)
                        throw new CommException("Answer address error!");
                    // Only the low 7 bits must match the request; bit 7 is the error flag tested
                    // just below.
                    if ((byte)(tmpFrame[1] & 0x7F) != (byte)func)
                        throw new CommException("Answer function error!");
                    ushort RxLen = BitConverter.ToUInt16(tmpFrame, 0);

                    bool error = ((tmpFrame[1] & 0x80) != 0);
                    // An error reply always carries 2 data bytes, the error code, whatever rxn is;
                    // a normal reply carries rxn bytes.
                    int readlen = error ? 2 : rxn;

                    // This read overwrites the header at tmpFrame[0], so the caller finds the
                    // payload starting at index 0.
                    rc = _ftdi.Read(tmpFrame, (uint)(readlen + 2), ref bytesNo);
                    if (rc != FT_STATUS.FT_OK)
                        throw new FTDIException("FTDI receive error: " + rc.ToString());

                    if (bytesNo != (uint)(readlen + 2))
                        throw new CommException("Frame bytes number error!");

                    // Seeding with the header word makes the address and function part of the
                    // check, so a correct frame yields 0.
                    if (CSum16(ref tmpFrame, readlen + 2, RxLen) != 0)
                        throw new CommException("Frame checksum error!");

                    if (error)
                        throw new DeviceException((DeviceError)BitConverter.ToUInt16(tmpFrame, 0));
                    // rxd is the shared tmpFrame itself, so its contents are valid only until the
                    // next exchange.
                    rxd = tmpFrame;
                }
                catch (CommException cException)
                {
                    if (--tryCount <= 0)
                        throw cException;
                    // Before the repeat, waits 100 ms and drops any late bytes, so they are not
                    // read as the next reply's header.
                    Thread.Sleep(100);
                    _ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    continue;
                }
                // Reached only when the exchange succeeded, ending the retry loop.
                break;
            }
        }

        // Checksum
        // ---------
        private ushort CSum16(ref byte[] data, int n, ushort cSum)
        {
            // Adds the first n bytes as little-endian 16-bit words onto cSum, folds the carries
            // back in twice, and returns the inverse. Used on a reply's payload plus checksum,
            // seeded with the header word, it gives 0 for an intact frame.
            uint cs = cSum;
            for (int f = 0; f < n; f += 2)
                cs += BitConverter.ToUInt16(data, f);             // Checksum calculation
            // Example: a sum of 0x1FFFF folds to 0xFFFF + 1 = 0x10000, the second fold adds that
            // carry to give 0x10001, and the low 16 bits 0x0001 invert to 0xFFFE.
            cs = (cs & 0xFFFFU) + (cs >> 16);
            cs += cs >> 16;                                       // Carriage
            return (ushort)~cs;                                   // Inverse bits - 1's compliment
        }

        /// <summary>
        /// The same sum started from zero, used to build the checksum appended to each request. n
        /// counts the bytes covered and is stepped two at a time.
        /// </summary>
        private ushort CSum16(ref byte[] data, int n)
        {
            uint cs = 0;
            for (int f = 0; f < n; f += 2)
                cs += BitConverter.ToUInt16(data, f);             // Checksum calculation
            cs = (cs & 0xFFFFU) + (cs >> 16);
            cs += cs >> 16;                                       // Carriage
            return (ushort)~cs;                                   // Inverse bits - 1's compliment
        }
    }
}
