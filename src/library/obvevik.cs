/*
 * Controls a USB-attached board that has a microcontroller front end and an FPGA. Each operation
 * is a small command packet, a one-byte ASCII opcode followed by little-endian address or length
 * fields, written to an OUT pipe; any reply is read back from an IN pipe. The outer class offers
 * helpers for each peripheral (DDS, codec, memory, frequency counter, filters, SPI, LCD, radio),
 * and most of them reduce to Fpga.Write or Fpga.Read at a fixed register address. Fpga frames the
 * 'W' and 'R' register packets and loads a bitstream when the FPGA does not answer with its
 * signature; At91sam holds the opcode bytes and flashes microcontroller firmware page by page; Usb
 * finds the device through SetupAPI, opens both pipes and moves the bytes. Call Open before the
 * register helpers and Close afterwards; mainf must be set first, since nearly every path logs
 * through it, and register calls should run one at a time because they rewrite shared static
 * command buffers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace OBVEVIK
{
    internal class Obvevik
    {

        /// <summary>
        /// An unnamed mutex, so it is local to this process. Open takes it with a zero timeout so a
        /// second claim fails at once instead of blocking, and Close releases it. A Mutex belongs
        /// to the thread that acquired it, so Close must run on the thread that called Open.
        /// </summary>
        private static Mutex mutex_obvevik = new Mutex();
        /// <summary>
        /// Must be assigned before any method here runs, because almost every success and error
        /// path writes through mainf.debugprint.
        /// </summary>
        public static MainForm mainf;

        public static double clockfreq = 80.0e6;	
        /// <summary>
        /// Half the 80 MHz sample clock, 40e6 Hz.
        /// </summary>
        public static double nyqfreq = clockfreq/2; 
        /// <summary>
        /// Copied from Fpga, 1/80e6 = 12.5 ns per clock.
        /// </summary>
        public static double clkperiod = Fpga.clkperiod;
		
        /// <summary>
        /// Default transfer length for MemoryRead and MemoryReadready; it equals the 2048-byte FPGA
        /// memory buffer in Fpga.buffsize.
        /// </summary>
        public static int buffsize = 2048;  
        public static int nFFT = 512;
        public static int DCLevel = -16;    
			
        /// <summary>
        /// Returns true only while this thread holds the mutex and the FPGA reports itself
        /// configured, either already or after Fpga.isconfig loads a bitstream.
        /// </summary>
        public static bool Open()
        {
            // A zero timeout fails at once if another thread owns the mutex; the thread that
            // already owns it succeeds again, because Mutex is re-entrant.
            if(!mutex_obvevik.WaitOne(TimeSpan.Zero, false))
            {
                error.ErrorMessageBox(-16);
                mainf.debugprint("\nObvevik.Open: can't get mutex");
                return false;
            }
            if(!Fpga.isconfig())
            {
                // Released on failure so that a later Open can try again; on success the mutex
                // stays held until Close.
                mutex_obvevik.ReleaseMutex();
                mainf.debugprint("\nObvevik.Open: Fail to configure FPGA");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Releases only the mutex; the USB pipes stay open. ReleaseMutex throws if this thread
        /// does not own the mutex, for example when Open failed, and that exception is only logged.
        /// </summary>
        public static void Close()
        {
            mainf.debugprint("\nObvevik.Close");
            try
            {
                mutex_obvevik.ReleaseMutex();
            }
            catch (Exception e)
            {
                mainf.debugprint(": e=" + e.Message);
            }
        }

        /// <summary>
        /// Sends a 6-byte header ('S', chip select, write count as 16-bit LE, read count as 16-bit
        /// LE), then the Wbytes payload as a separate USB write, then, if Rbytes &gt; 0, does one
        /// Usb.Read into RBuf. Counts above 65535 keep only their low 16 bits in the header.
        /// </summary>
        public static void SpiWR(int cs, int Wbytes, int Rbytes, byte[] WBuf, byte[] RBuf)
        {
            byte[] cmd_buff = new byte[] {At91sam.spi, (byte)cs, (byte)Wbytes, (byte)(Wbytes>>8)
                                         , (byte)Rbytes, (byte)(Rbytes>>8)		
                                        };
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten); 
            Usb.WritePipe(WBuf, Wbytes, ref BytesWritten); 
            if(Rbytes > 0)
            {
                // A single ReadFile call, so RBuf gets whatever one transfer delivers; the count
                // is not returned to the caller.
                int BytesRead = Usb.Read(RBuf, Rbytes);
            }
        }

        /// <summary>
        /// Sends the low Wbytes bytes of WData most significant byte first. Example: Wbytes=2,
        /// WData=0x1234 is shifted to 0x12340000, so WBuf becomes {0x12,0x34}. Wbytes must be 1..4
        /// to fit the 4-byte buffer.
        /// </summary>
        public static void SpiWR(int cs, int Wbytes, int Rbytes, int WData, byte[] RBuf)
        {
            // Left-justifies the bytes to be sent, so the loop below can always take them from bit
            // 31 downward.
            WData <<= 8*(4-Wbytes);

            byte[]  WBuf = new byte[BitConverter.GetBytes(WData).Length];
            for (int i=0; i<Wbytes; i++)
            {
                WBuf[i] = (byte)(WData>>8*(3-i));
            }
            SpiWR(cs, Wbytes, Rbytes, WBuf, RBuf);           

        }

        /// <summary>
        /// Sends 'D', sub-command 2, 0, and the block number as 16-bit LE, then collects up to 512
        /// bytes with ReadPipe, so RBuf must hold 512. Returns the byte count, which can be short,
        /// or -12 when the IN pipe handle is invalid.
        /// </summary>
        public static int SDReadBlock(int block, byte[] RBuf)
        {
            byte[] cmd_buff = new byte[] {At91sam.debug, 2, 0, (byte)block, (byte)(block>>8)};
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten);
            int BytesRead = Usb.ReadPipe(RBuf, 512);

            return BytesRead;	
        }

        /// <summary>
        /// The length byte counts the payload plus one trailing newline, so Buf can hold at most
        /// 254 bytes. The newline is written into Buf[0] and sent as a third write, which means the
        /// caller's array is changed and an empty Buf throws.
        /// </summary>
        public static void Lcd(byte[] Buf)
        {
            byte[] cmd_buff = new byte[] {At91sam.lcd, (byte)(Buf.Length + 1), 0};
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten);
            Usb.WritePipe(Buf, Buf.Length, ref BytesWritten);
            Buf[0] = 0x0a;
            Usb.WritePipe(Buf, 1, ref BytesWritten);
        }

        /// <summary>
        /// Reads 12 bytes from FPGA address 0, the same location that Fpga.isconfig checks for the
        /// 'A' signature byte.
        /// </summary>
        public static int signature(byte[] RBuf)
        {
            return (Fpga.Read(Fpga.signature, 12, RBuf));
        }

        /// <summary>
        /// Channels 0..3 map to register bases 256, 264, 272 and 280; any other n is ignored. The
        /// tuning word is freq divided by 80e6/2^32. Example: 1 MHz gives 1e6/0.0186264... =
        /// 53687091 after truncation. Frequencies at or above 40 MHz give words outside the int
        /// range.
        /// </summary>
        public static void dds(int n, double freq)
        {
            int adrs;
            switch(n)
            {
                case 0: adrs = Fpga.dds0; break;
                case 1: adrs = Fpga.dds1; break;
                case 2: adrs = Fpga.dds2; break;
                case 3: adrs = Fpga.dds3; break;
                default: return;			
            }			
            int setting = (int)(freq/Fpga.ddsdeltaf);
            Fpga.Write(adrs, 4, setting);
        }

        /// <summary>
        /// Writes a raw 32-bit word to the second register (base+4) of channels 1..3. Channel 0 and
        /// any other n return without writing.
        /// </summary>
        public static void dds_setting(int n, int setting)
        {
            int adrs;
            switch(n)
            {
                case 1: adrs = Fpga.dds1+4; break;
                case 2: adrs = Fpga.dds2+4; break;
                case 3: adrs = Fpga.dds3+4; break;
                default: return;			
            }			
            Fpga.Write(adrs, 4, setting);
        }

        /// <summary>
        /// Writes to 1280+Offset and returns the byte count, or a negative code from Fpga.Write.
        /// </summary>
        public static int LogianaWriteOffset(int Offset, int WBytes, int WData)
        {
            return (Fpga.Write(Fpga.logiana+Offset, WBytes, WData));
        }

        /// <summary>
        /// RBytes must be 1..3. Fpga.Read returns the bytes as a little-endian value, or -2 for
        /// larger sizes.
        /// </summary>
        public static int LogianaRead(int RBytes)
        {
            return (Fpga.Read(Fpga.logiana, RBytes));
        }

        //	Addr=768
        public static int AdcRead(int RBytes)
        {
            return (Fpga.Read(Fpga.adcif, RBytes));
        }

        //	Addr=1024,Wbytes=1
        public static void da900Write(int WData)
        {
            Fpga.Write(Fpga.da900, 1, WData);
        }

        /// <summary>
        /// WBytes up to 4; the low bytes of WData go out first.
        /// </summary>
        public static void da900Write(int WBytes, int WData)
        {
            Fpga.Write(Fpga.da900, WBytes, WData);
        }	

        //	Addr=1536,Wbytes=2
        public static void pcm1754_Write(int WData)
        {
            // Because Fpga.Write packs little-endian, the low byte lands at 1536 (left channel)
            // and the high byte at 1537 (right channel), matching the two single-channel writers
            // below.
            Fpga.Write(Fpga.pcm1754, 2, WData);
        }	
        //	Addr=1536,Wbytes=1
        public static void pcm1754_Lch_Write(int WData)
        {
            Fpga.Write(Fpga.pcm1754, 1, WData);
        }	
        //	Addr=1537,Wbytes=1
        public static void pcm1754_Rch_Write(int WData)
        {
            Fpga.Write(Fpga.pcm1754+1, 1, WData);
        }	
        /// <summary>
        /// Returns one byte from 1536 as 0..255, or a negative error code.
        /// </summary>
        public static int pcm1754_Read()
        {
            return (Fpga.Read(Fpga.pcm1754, 1));
        }

        //	Addr=512,Wbytes=1
        public static void CICWrite(int WData)
        {
            Fpga.Write(Fpga.cic, 1, WData);
        }

        public static void CICWrite(int WBytes, int WData)
        {
            Fpga.Write(Fpga.cic, WBytes, WData);
        }

        //	Addr=1793,Wbytes=1
        public static void MemControl1Write(int WData)
        {
            Fpga.Write(Fpga.memcontrol+1, 1, WData);
        }

        public static void MemControl1Write(int WBytes, int WData)
        {
            Fpga.Write(Fpga.memcontrol+1, WBytes, WData);
        }

        public static int MemControl1Read(int RBytes)
        {
            return (Fpga.Read(Fpga.memcontrol+1, RBytes));
        }

        /// <summary>
        /// Transfers the full 2048-byte buffer from address 32768 without waiting for the busy
        /// flag, so RBuf must hold 2048. Returns 2048, or -14 if fewer bytes arrive.
        /// </summary>
        public static int MemoryRead(byte[] RBuf)
        {	
            return (Fpga.Read(Fpga.memory, buffsize, RBuf));
        }

        public static int MemoryRead(int RBytes, byte[] RBuf)
        {	
            return (Fpga.Read(Fpga.memory, RBytes, RBuf));
        }

        /// <summary>
        /// Waits until bit 0 of the memory control byte at 1792 is clear, then reads the 2048-byte
        /// buffer.
        /// </summary>
        public static int MemoryReadready(byte[] RBuf)
        {	
            return (Fpga.Readready(Fpga.memory, buffsize, RBuf));
        }
        public static int MemoryWrite(int WBytes, byte[] WBuf)
        {	
            return (Fpga.Write(Fpga.memory, WBytes, WBuf));
        }
        /// <summary>
        /// Writing 1 to the control byte at 1792 starts a capture; bit 0 of the same byte, read by
        /// MemwriteStatus, is the flag that Readready waits to see cleared.
        /// </summary>
        public static void MemwriteStart()
        {	
            Fpga.Write(Fpga.memcontrol, 1, 1);
        }
        public static int MemwriteStatus()
        {	
            return (Fpga.Read(Fpga.memcontrol, 1));
        }

        public static void FreqcSetting(int setting)
        {	
            // A 16-bit setting at 2049, sent low byte first.
            Fpga.Write(Fpga.freqcounter+1, 2, setting);
        }
        public static void FreqcStart()
        {	
            // Writing 1 to 2048 starts a count; FreqcStatus reads the same byte back.
            Fpga.Write(Fpga.freqcounter, 1, 1);
        }
        public static int FreqcStatus()
        {	
            return (Fpga.Read(Fpga.freqcounter, 1));
        }

        /// <summary>
        /// Combines two 16-bit reads into a 32-bit count. Example: LSB word 0x1234 and MSB word
        /// 0x0002 give 0x00021234 = 135732. Counts with bit 31 set come out negative.
        /// </summary>
        public static int FreqcReadRefcount()
        {	
            int refdata;
            refdata = Fpga.Read(Fpga.freqcounter+2, 2);	 		// Addr=2050:  LSB word
            refdata = refdata + (Fpga.Read(Fpga.freqcounter+4, 2) << 16);	// Addr=2052:  MSB word
            return refdata;
        }

        public static int FreqcReadMescount()
        {	
            int mesdata;
            mesdata = Fpga.Read(Fpga.freqcounter+6, 2);  	// Addr=2054:  LSB word
            mesdata = mesdata + (Fpga.Read(Fpga.freqcounter+8, 2) << 16);	// Addr=2056:  MSB word
            return mesdata;
        }

        /// <summary>
        /// The filter and fir bases are both 36864, so FilterRead/FilterWrite and FirRead/FirWrite
        /// reach the same region.
        /// </summary>
        public static int FilterRead(int offset, int RBytes, byte[] RBuf)
        {	
            return Fpga.Read(Fpga.filter+offset, RBytes, RBuf);
        }
        public static int FilterWrite(int offset, int WBytes, byte[] WBuf)
        {	
            return Fpga.Write(Fpga.filter+offset, WBytes, WBuf);
        }

        public static int FirRead(int offset, int RBytes, byte[] RBuf)
        {	
            return Fpga.Read(Fpga.fir+offset, RBytes, RBuf);
        }
        public static int FirWrite(int offset, int WBytes, byte[] WBuf)
        {	
            return Fpga.Write(Fpga.fir+offset, WBytes, WBuf);
        }


        public static int IirRead(int offset, int RBytes, byte[] RBuf)
        {	
            return Fpga.Read(Fpga.iir+offset, RBytes, RBuf);
        }
        public static int IirWrite(int offset, int WBytes, byte[] WBuf)
        {	
            return Fpga.Write(Fpga.iir+offset, WBytes, WBuf);
        }

        /// <summary>
        /// The band index is translated through def.prebandtbl before it is sent, and the log shows
        /// the translated value. Every argument is cut to its low byte in the 8-byte 'P' packet.
        /// </summary>
        public static void Preamp(int band, int preampgain, int tune1, int tune2, int tune3, int tune4, int tune5)
        {
            band = def.prebandtbl[band];
            byte[] cmd_buff = new byte[] {At91sam.preamp, (byte)band, (byte)preampgain, (byte)tune1, (byte)tune2, (byte)tune3, (byte)tune4, (byte)tune5};
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten); 		
            mainf.debugprint("\nObvevik.Preamp:"
            + "band=" + band.ToString()
            + " preampgain=" + preampgain.ToString()
            + " tune1=" + tune1.ToString()
            + " tune2=" + tune2.ToString()
            + " tune3=" + tune3.ToString()
            + " tune4=" + tune4.ToString()
            );
        }

        /// <summary>
        /// Sends '0' and expects 24 bytes in a single read. Bytes 0..3 are the frequency,
        /// little-endian; bytes 4..23 fill subitem rows 1..5, columns 0..3. Row 0 is left
        /// untouched, so subitem must be at least 6 by 4.
        /// </summary>
        public static void RadioRead(ref int freq, int[,] subitem)
        {
            byte[] cmd_buff = new byte[] {At91sam.radioread};
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten);
            byte[]RBuf = new byte[6*4];
            // RBuf is freshly zeroed and Usb.Read copies nothing on failure, so a failed read
            // yields freq 0 and zero subitems.
            int BytesRead = Usb.Read(RBuf, 6*4);
			
            freq = 0;
            int readadrs = 0;
            // Example: bytes 0x40,0x42,0x0F,0x00 give 0x000F4240 = 1000000. A top byte of 0x80 or
            // more makes freq negative.
            for(int i = 0; i < 4; i++)
                freq += RBuf[readadrs++]<<(i*8);
			
            for(int i = 1; i < 6; i++)
                for(int j = 0; j < 4; j++)
                        subitem[i,j] = RBuf[readadrs++];
        }

        /// <summary>
        /// Packet '1', m, n, then setting as 4 LE bytes. Example: 0x01020304 is sent as 04 03 02
        /// 01.
        /// </summary>
        public static void RadioWrite(int m, int n, int setting)
        {
            byte[] cmd_buff = new byte[] {At91sam.radiowrite, (byte)m, (byte)n,0,0,0,0};
            for(int i = 0; i < 4; i++)
            {
                cmd_buff[i+3] = (byte)setting;
                setting >>= 8;
            }
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, cmd_buff.Length, ref BytesWritten); 		
        }			

        public static void FPGAConfig()
        {
            // Goes through the public Fpga.config, which checks the mutex and then asks the user
            // for a bitstream file.
            Fpga.config();
        }

        /// <summary>
        /// Sends '?' and collects one read of up to 64 bytes as ASCII text. Returns "Write ERROR\n"
        /// if the single byte was not written, for example on an invalid handle, since BytesWritten
        /// then stays 0, and "Read ERROR\n" if no bytes or an error code come back.
        /// </summary>
        public static string GetAt91Version()
        {
            string s = "";
            byte[] cmd_buff = System.Text.Encoding.ASCII.GetBytes("?");
            int BytesWritten = 0;
            Usb.WritePipe(cmd_buff, 1, ref BytesWritten);
            if(BytesWritten == 1)
            {
                byte[] RBuf = new byte[64];
                int BytesRead = Usb.Read(RBuf, 64);
                if(BytesRead > 0)
                    for(int i = 0; i < BytesRead; i++)
                        s += System.Text.Encoding.ASCII.GetString(RBuf, i, 1);
                else
                    s = "Read ERROR\n";
            }
            else
                s = "Write ERROR\n";
            return s;
        }

        public static class Usb
        {
            /// <summary>
            /// The device interface class GUID that SetupAPI enumeration matches.
            /// </summary>
            public static Guid myGuid = new System.Guid("E6EF7DCD-1795-4a08-9FBF-AA78423C26F0");	
            /// <summary>
            /// Filled by GetUsbDeviceListName with one device path per found interface; it has room
            /// for 256.
            /// </summary>
            public static string[] strConnectedDevices = new string[256];
            public static volatile bool isOpen = false;

            /// <summary>
            /// Assigned by the first Open(string) attempt. Read, ReadPipe, WritePipe and Close test
            /// IsInvalid on these handles, so they rely on that assignment having happened.
            /// </summary>
            public static SafeFileHandle hPipeIn;
            public static SafeFileHandle hPipeOut;	

            /// <summary>
            /// A system-wide named mutex, one per device path, so two processes cannot open the
            /// same board. It is held from a successful open until Close.
            /// </summary>
            private static Mutex mutex_usb;
            #region Native
            private const int DIGCF_PRESENT = 0x02;
            private const int DIGCF_DEVICEINTERFACE = 16;
            private const int FILE_FLAG_OVERLAPPED = 0x40000000;
            private const int FILE_SHARE_READ = 1;
            private const int FILE_SHARE_WRITE = 2;
            private const uint GENERIC_READ = 0x80000000;
            private const uint GENERIC_WRITE = 0x40000000;
            private const int OPEN_EXISTING = 3;

            /// <summary>
            /// Mirrors SetupAPI's device interface record; cbSize must be set to its marshalled
            /// size (28 bytes in a 32-bit process, 32 in a 64-bit one) before enumeration.
            /// </summary>
            private struct SP_DEVICE_INTERFACE_DATA
            {
                public int cbSize;
                private Guid InterfaceClassGuid;
                private int Flags;
                private IntPtr Reserved;
            }

            [DllImport("setupapi.dll", SetLastError=true)]
            static extern int SetupDiDestroyDeviceInfoList(
                IntPtr DeviceInfoSet);

            [DllImport("setupapi.dll", SetLastError=true)]
            static extern bool SetupDiEnumDeviceInterfaces(
                IntPtr DeviceInfoSet,	
                IntPtr DeviceInfoData,	
                ref Guid InterfaceClassGuid,	
                int MemberIndex,	
                ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

            [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Auto)]
            static extern IntPtr SetupDiGetClassDevs(
                ref Guid ClassGuid,	
                IntPtr Enumerator,	
                IntPtr hwndParent,	
                int Flags);

            [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Auto)]
            static extern bool SetupDiGetDeviceInterfaceDetail(
                IntPtr DeviceInfoSet,	
                ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,	
                IntPtr DeviceInterfaceDetailData,	
                int DeviceInterfaceDetailDataSize,	
                ref int RequiredSize,	
                IntPtr DeviceInfoData);

            [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
            static extern SafeFileHandle CreateFile(
                string lpFileName,	
                UInt32 dwDesiredAccess,	
                UInt32 dwShareMode,	
                IntPtr lpSecurityAttributes,	
                UInt32 dwCreationDisposition,	
                UInt32 dwFlagsAndAttributes,	
                IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError=true)]
            static extern bool ReadFile(
                SafeFileHandle hFile,	
                IntPtr lpBuffer,	
                int nNumberOfBytesToRead,	
                ref int lpNumberOfBytesRead,	
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError=true)]
            static extern bool WriteFile(
                SafeFileHandle hFile,	
                byte[] lpBuffer,	
                int nNumberOfBytesToWrite,	
                ref int lpNumberOfBytesWritten,	
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true)]  
            static extern bool CancelIo(SafeFileHandle hFile); 

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern int GetLastError();
            #endregion  
			
            /// <summary>
            /// Returns 0 at once when already open, so the Fpga and At91sam paths can call it
            /// freely. Otherwise it claims the first enumerated device whose named mutex is free
            /// and whose pipes open. Returns -11 when none qualifies and -10 on an exception.
            /// </summary>
            public static int Open()
            {
                if(isOpen)return 0;
                try
                {
                    int DetectedDevices = GetUsbDeviceListName(ref strConnectedDevices);
                    for (int index = 0; index < DetectedDevices; index++)
                    {
                        mainf.debugprint("\nUsb.Open: Detected Device[" + index.ToString() + "]="
                                         + strConnectedDevices[index]);
                    }
                    for (int index = 0; index < DetectedDevices; index++)
                    {
                        string s = CleanupString(strConnectedDevices[index]);
                        // Mutex names treat backslash as a namespace separator, so the device path
                        // is stripped of backslashes before use.
                        mutex_usb = new Mutex(false, s);
                        if (mutex_usb.WaitOne(TimeSpan.Zero, false))
                        {
                            if (Open(strConnectedDevices[index]) == 0)
                            {
                                mainf.debugprint("\nUsb.Open: Open Device["+index.ToString()+"]="+ strConnectedDevices[index]);
                                return 0;
                            }
                            // Open(string) does not release the mutex on failure, because isOpen
                            // is still false when it calls Close, so it is released here before
                            // the next device is tried.
                            mutex_usb.ReleaseMutex();
                            mutex_usb.Close();
                        }
                    }
                    error.ErrorMessageBox(-11);
                    return -11;
                }
                catch (Exception e)
                {
                    mainf.debugprint("\nUsb.Open: e=" + e.Message);
                    return -10;
                }
            }

            /// <summary>
            /// PIPE01 is the IN pipe and PIPE00 the OUT pipe. Share mode 0 opens each pipe
            /// exclusively, and the missing overlapped flag makes every ReadFile and WriteFile call
            /// block until it completes.
            /// </summary>
            static int Open(string sDeviceName)
            {
                string sDevicePipeNameIn = sDeviceName + "\\PIPE01"; 
                string sDevicePipeNameOut = sDeviceName + "\\PIPE00"; 
                hPipeIn = CreateFile(sDevicePipeNameIn, GENERIC_READ | GENERIC_WRITE, 
                    0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);	
                hPipeOut = CreateFile(sDevicePipeNameOut, GENERIC_WRITE, 
                    0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);	
                if(hPipeIn.IsInvalid || hPipeOut.IsInvalid)
                {
                    // Closes whichever handle did open; the mutex is left to the caller.
                    Close();
                    isOpen = false;
                    return -11;
                }
                mainf.debugprint("\nUsb.Open: hPipeIn="+(hPipeIn.ToString())+"  hPipeOut="+(hPipeOut.ToString()));
                mainf.debugprint("\nUsb.Open: LastError="+(GetLastError()).ToString());
                isOpen = true;
                return 0;
            }

            /// <summary>
            /// Cancels pending I/O, then closes each valid handle. The mutex is released only if
            /// the device was marked open, and exceptions such as a release from a thread that does
            /// not own it are only logged.
            /// </summary>
            public static void Close()
            {
                mainf.debugprint("\nUsb.Close: isOpen="+isOpen);
                try
                {
                    if(!hPipeIn.IsInvalid)
                    {
                        CancelIo(hPipeIn);
                        hPipeIn.Close();
                    }
                    if(!hPipeOut.IsInvalid)
                    {
                        CancelIo(hPipeOut);
                        hPipeOut.Close();
                    }
                    if(isOpen)
                    {
                        isOpen = false;
                        mutex_usb.ReleaseMutex();
                    }
                }
                catch (Exception e)
                {
                    mainf.debugprint("\nUsb.Close: e=" + e.Message);
                }
            }

            /// <summary>
            /// One blocking ReadFile into unmanaged memory, then a copy of exactly the bytes
            /// received, which may be zero or fewer than asked. pBuffer must hold ulBufferSize.
            /// Returns -12 for an invalid handle and -14 when ReadFile fails.
            /// </summary>
            public static int Read(byte[] pBuffer, int ulBufferSize)
            {
                if(hPipeIn.IsInvalid)return -12;
                int ulBytesRead = 0;
                IntPtr unBuf = Marshal.AllocHGlobal(ulBufferSize);
                if(!ReadFile(hPipeIn, unBuf, ulBufferSize, ref ulBytesRead, IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(unBuf);
                    return -14;
                }

                Marshal.Copy(unBuf, pBuffer, 0, ulBytesRead);
                Marshal.FreeHGlobal(unBuf);

                return ulBytesRead;
            }		
	
            /// <summary>
            /// Makes at most two ReadFile calls, each asking for the bytes still missing, and
            /// appends each chunk to pBuffer at the running offset. Example: a 512-byte request
            /// that gets 64 and then 448 returns 512. Returns the total, which can be short. A
            /// failed call just uses up an attempt, and -12 is returned only for an invalid handle.
            /// </summary>
            public static int ReadPipe(byte[] pBuffer, int ulBufferSize)
            {
                if(hPipeIn.IsInvalid)return -12;
                int tryreading = 2;
                int totalreadbytes = 0;
                int readbytes = 0;
                int leftbytes = ulBufferSize;

                IntPtr unBuf = Marshal.AllocHGlobal(ulBufferSize);
                while (tryreading-- > 0)
                {
                    if(ReadFile(hPipeIn, unBuf, leftbytes, ref readbytes, IntPtr.Zero))
                    {
    		
                        // The unmanaged buffer is refilled from its start on each call, so it is
                        // copied from offset 0 to the running offset in pBuffer.
                        Marshal.Copy(unBuf, pBuffer, totalreadbytes, readbytes);
                        totalreadbytes += readbytes;
                        leftbytes -= readbytes;
                        if (leftbytes == 0)break;
                    }		
                }
                Marshal.FreeHGlobal(unBuf);
                return totalreadbytes;
            }	

            /// <summary>
            /// Makes up to two blocking writes. pBytesWritten ends as the total over both attempts
            /// when the second one completes the buffer. Callers detect failure by comparing it
            /// with the requested size; -12 leaves it untouched, and -15 is returned when WriteFile
            /// itself fails.
            /// </summary>
            public static int WritePipe(byte[] pBuffer, int ulBufferSize, ref int pBytesWritten)
            {
                if(hPipeOut.IsInvalid)return -12;
                int tryWriting = 2;
                int totalwritebytes = 0;
                while (tryWriting-- >0)
                {
                    if(!WriteFile(hPipeOut, pBuffer, ulBufferSize, ref pBytesWritten, IntPtr.Zero))
                    {
                        mainf.debugprint("\nUsb.WritePipe: Error=" + (GetLastError()).ToString());
                        // Before returning -15, does one read of up to 64 KiB from the IN pipe and
                        // logs how many bytes it got.
                        byte[] RBuf = new byte[65536];
                        mainf.debugprint("\nUsb.WritePipe: ReadBytes=" + (Read(RBuf, 65536)).ToString());
                        return -15;
                    }
                    if(pBytesWritten == ulBufferSize)
                    {
                        // Adds any bytes sent by a first, short attempt, so the caller sees the
                        // full count.
                        pBytesWritten += totalwritebytes;
                        break;
                    }
                    else
                    {
                        // After a short write, cancels I/O on both pipes, reads the IN pipe once
                        // for the log, then retries with only the unsent tail. Example: 5000 bytes
                        // with 4096 sent leaves a 904-byte tail; if that succeeds the count
                        // reported is 904+4096 = 5000.
                        CancelIo(hPipeIn);
                        CancelIo(hPipeOut);
                        mainf.debugprint("\nUsb.WritePipe: Error=" + (GetLastError()).ToString());
                        byte[] RBuf = new byte[65536];
                        mainf.debugprint("\nUsb.WritePipe: ReadBytes=" + (Read(RBuf, 65536)).ToString());
                        mainf.debugprint("\nWritePipe: ulBufferSize=" + (ulBufferSize).ToString() + "  pBytesWritten=" + (pBytesWritten).ToString());
                        totalwritebytes += pBytesWritten;       // resend only the rest
                        ulBufferSize -= pBytesWritten;
                        byte[] rest = new byte[ulBufferSize];
                        Array.Copy(pBuffer, pBytesWritten, rest, 0, ulBufferSize);
                        pBuffer = rest;
                    }
                }
                return pBytesWritten;				
            }

            /// <summary>
            /// Lists present interfaces of myGuid. For each one it queries the required detail
            /// size, allocates that much, then reads the device path. Returns the number of paths
            /// stored. index both selects the interface to enumerate and counts the stored paths.
            /// </summary>
            public static int GetUsbDeviceListName(ref string[] deviceList)
            {
                int index;
                IntPtr hardwareDeviceInfo;
                int devices;
                SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                IntPtr ptrDeviceInterfaceDetailData = new System.IntPtr();
                int iBytes = 0;
                int requiredSize = 0;
                bool flag = false;

                hardwareDeviceInfo = SetupDiGetClassDevs(ref myGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
                index = 0;
                deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

                do
                {		
                    if (SetupDiEnumDeviceInterfaces(hardwareDeviceInfo, IntPtr.Zero, ref myGuid, index, ref deviceInterfaceData))
                    {
                        // The first call with a null buffer is made only to obtain requiredSize.
                        SetupDiGetDeviceInterfaceDetail(hardwareDeviceInfo, ref deviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
                        iBytes = requiredSize;
                        ptrDeviceInterfaceDetailData = Marshal.AllocHGlobal(iBytes);
                        // Sets cbSize of the detail record: 4 plus one character in a 32-bit
                        // process (6 with Unicode) and 8 in a 64-bit one because of padding. The
                        // device path string starts right after that 4-byte field.
                        Marshal.WriteInt32(ptrDeviceInterfaceDetailData, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);
			
                        if(SetupDiGetDeviceInterfaceDetail(hardwareDeviceInfo, ref deviceInterfaceData, ptrDeviceInterfaceDetailData, iBytes, ref requiredSize, IntPtr.Zero))
                        {
                            IntPtr ptrAddr = (IntPtr)((Int64)ptrDeviceInterfaceDetailData + 4);
                            deviceList[index++] = Marshal.PtrToStringAuto(ptrAddr);
                        }
                        Marshal.FreeHGlobal(ptrDeviceInterfaceDetailData);
                    }
                    else
                    {
                        flag = true;
                    }
                } while (!flag);
                // Frees the device information set created by SetupDiGetClassDevs.
                SetupDiDestroyDeviceInfoList(hardwareDeviceInfo);
                return index;
            }

            public static string CleanupString(string str)
            {                    
                // Example: a path like \\?\x\y becomes ?xy.
                return str.Replace("\\", "");
            }

        }


        /// <summary>
        /// Holds the opcode bytes shared by every packet builder in the file, and flashes
        /// microcontroller firmware through a page-write protocol.
        /// </summary>
        public class At91sam
        {
            public const byte read   = (byte)'R';
            public const byte read_ready = (byte)'r';
            public const byte write   = (byte)'W';
            public const byte config = (byte)'C';
            public const byte spi  = (byte)'S';
            public const byte lcd  = (byte)'L';
            public const byte inquiry  = (byte)'?';
            public const byte debug  = (byte)'D';
            public const byte preamp = (byte)'P';
            public const byte radioread = (byte)'0';
            public const byte radiowrite = (byte)'1';

            const int FLASH_PAGE_SIZE = 128;
            /// <summary>
            /// Each flash packet is always 512 bytes: a 3-byte header, 128 data bytes, and trailing
            /// bytes that are never written and so stay zero.
            /// </summary>
            const int PACKSIZE = 512;
			
            /// <summary>
            /// Shared by checksum, programPage and program. Only bytes 0..130 are ever written, so
            /// bytes 131..511 stay zero.
            /// </summary>
            static byte[] cmdbuf = new byte[512];
            static string[] strConnectedDevices = new string[256];
            /// <summary>
            /// Receives the single start byte in Connect.
            /// </summary>
            static byte[] readbuf = new byte[16];

            /// <summary>
            /// The 16-bit sum of all 512 packet bytes, header included, compared with the device's
            /// little-endian reply.
            /// </summary>
            static int checksum()
            {
                int sum = 0;
                for(int i=0; i<PACKSIZE; i++)
                    sum += cmdbuf[i];
                return (sum & 0xffff);
            }

            /// <summary>
            /// Sends one 512-byte page packet ('W', page number as 16-bit LE, data) and expects a
            /// 3-byte reply: checksum low, checksum high, status. Only status 'X' with a matching
            /// checksum counts as success; 'F' and 'V' are reported as flash and verify errors.
            /// </summary>
            static bool programPage(int page)
            {
                int bytesWritten = 0;
                cmdbuf[0] = write;
                cmdbuf[1] = (byte)(page & 0xff);
                cmdbuf[2] = (byte)((page>>8) & 0xff);
                // Send data to page
                if (Obvevik.Usb.WritePipe(cmdbuf, PACKSIZE, ref bytesWritten) < 0)
                    return error("\nError while sending data!");

                byte[]buf;
                buf = new byte[3];	
                // A short reply still passes this check, because ReadPipe is negative only for an
                // invalid handle.
                if(Obvevik.Usb.ReadPipe(buf, 3) < 0)
                    return error("\nNo Answer from device!");
                mainf.debugprint("OK" );
		
                if (checksum() != ((int)buf[0] + 256*(int)buf[1]))
                    return error("\nWrong checksum received!");
                if (buf[2] == 'F') 
                    return error("\nFlash program error received!"); 
                if (buf[2] == 'V') 
                    return error("\nVerify error received!");
                if (buf[2] != 'X') 
                    return error("\nUnknown error received!"); 

                return true;
            }

            /// <summary>
            /// Splits the file into 128-byte pages numbered from 0. Example: a 300-byte file
            /// becomes pages 0 and 1 with 128 bytes each and page 2 with 44 bytes plus 84 zeros. It
            /// stops at the first page that fails.
            /// </summary>
            static bool program(FileStream fs)
            {
                int fileLen = (int)fs.Length;
                mainf.debugprint("\nbin file size = " + fileLen + " bytes");

                int page = 0;
                while(fileLen != 0)
                {
                    // Clears the data area so a final short page is padded with zeros instead of
                    // leftovers from the previous page.
                    for (int i = 3; i < FLASH_PAGE_SIZE+3; i++)
                        cmdbuf[i] = 0;

                    int len = (FLASH_PAGE_SIZE < fileLen) 
  			? FLASH_PAGE_SIZE 
  			: fileLen;
                    mainf.debugprint("\nFlashing page " + page + " ( "+ len+ " Bytes)  ");

                    for (int i = 3; i < len+3; i++)
                        cmdbuf[i] = (byte)fs.ReadByte();
          
                    if (!programPage(page))
                        return error("\nError while flashing");
                    fileLen -= len;
                    page++;
                }
                return true;
            }

            /// <summary>
            /// Opens USB and requires a single 'X' start byte from the device before any page is
            /// sent.
            /// </summary>
            static bool Connect()
            {
                if(Obvevik.Usb.Open() >= 0)
                {
                    if(Obvevik.Usb.ReadPipe(readbuf, 1)>0)
                    {
                        if(readbuf[0]=='X')
                        {
                            return true;
                        }
                        else
                            return error("\nWrong start code from USB");
                    }
                    else
                        return error("\nNo start code from USB");
                }
                else
                    return error("\nCan't open USB");
            }

            /// <summary>
            /// Returns true only if every page was flashed. Exceptions such as a missing file are
            /// logged and return false. The USB pipes are left open.
            /// </summary>
            public static bool WriteFlash(string filename)
            {
                try
                {
                    if(Connect())
                    {
                        FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open );
                        mainf.debugprint("\nOpen bin file: " + filename);			
                        bool programmed = program(fs);
                        if(programmed)
                            mainf.debugprint("\nFlash program finished");
                        fs.Close();
                        return programmed;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    return(error("\nWriteFlash: e=" + e.Message));
                }
            }

            /// <summary>
            /// Asks for the firmware file in the current directory, with .bin files shown by
            /// default, and returns false if the dialog is cancelled.
            /// </summary>
            public static bool WriteFlash()
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
                openFileDialog1.Filter = "BIN ファイル (*.bin)|*.bin|すべてのファイル (*.*)|*.*" ;
                openFileDialog1.FilterIndex = 1 ;
                openFileDialog1.Title = "AT91SAM のFLASH に書き込む BIN ファイルを選択してください";
                if(openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    return WriteFlash(openFileDialog1.FileName);
                }
                return(error("\nNo file selected"));
            }

            /// <summary>
            /// Logs the message and returns false, so callers can end with return error(...).
            /// </summary>
            static bool error(string errmsg)
            {
                mainf.debugprint(errmsg);
                return false;
            }
        }

        /// <summary>
        /// Holds the FPGA register address map and the 'W'/'R' register protocol, and loads
        /// bitstreams through the microcontroller's 'C' command.
        /// </summary>
        public class Fpga
        {
            public const double clockfreq = 80.0e6;	
            public const int buffsize = 2048;  		// 2048: buffer size of fpga memory
            public const int signature = 0;
            /// <summary>
            /// Start of the 2048-byte capture memory; its control and status byte is memcontrol at
            /// 1792.
            /// </summary>
            public const int memory = 32768;
            public const int filter = 36864;
            public const int fir = 36864;
            public const int iir = 40960;
            public const int dds = 256;
            public const int cic = 512;
            public const int adcif = 768;
            public const int da900 = 1024;
            public const int logiana = 1280;
            public const int pcm1754 = 1536;
            public const int memcontrol = 1792;
            public const int freqcounter = 2048;
            /// <summary>
            /// A second clock of 160 MHz, giving clkperiod2 = 6.25 ns.
            /// </summary>
            public static double clockfreq2 = 160.0e6;	
            public static double clkperiod = 1.0/clockfreq;
            public static double clkperiod2 = 1.0/clockfreq2;
            /// <summary>
            /// The DDS resolution, 80e6/2^32 ≈ 0.0186 Hz per step of the 32-bit tuning word.
            /// </summary>
            public static double ddsdeltaf = clockfreq/Math.Pow(2,32);
		
            public static int dds0 = dds;
		
            /// <summary>
            /// Each DDS channel uses 8 bytes of address space: a tuning word at +0 and a second
            /// word at +4.
            /// </summary>
            public static int dds1 = dds+8;
            public static int dds2 = dds+16;
            public static int dds3 = dds+24;

            /// <summary>
            /// Reused header buffers. Write sends only the first 5 bytes of cmd_w, after filling
            /// bytes 1..4; Read1 sends all 5 bytes of cmd_r.
            /// </summary>
            static byte[] cmd_w = new byte[] {At91sam.write, 0,0, 1,0,0,0,0,0};
            static byte[] cmd_r = new byte[] {At91sam.read,  0,0,0,0};

    /// <summary>
    /// Opens USB and reads 16 bytes from address 0; a first byte of 'A' means the FPGA is
    /// configured. Otherwise it tries the .bit file named after the executable (app.exe → app.bit),
    /// then a bitstream chosen in a dialog. It returns true once a load reports success, without
    /// reading the signature again.
    /// </summary>
    public static bool isconfig()
    {
        if(Obvevik.Usb.Open() >= 0)
        {
            byte[] buf = new byte[16];		
            int ReadBytes = Read(0, 16, buf);
            mainf.debugprint("\nFpga.isconfig: Read = 0x");
            if(ReadBytes > 0)
            {
                for(int i = 0; i < 5; i++)
                    mainf.debugprint(buf[i].ToString("x2"));

                if(buf[0] == 'A')
                {
                    return true; // FPGA configuration OK.
                }
                string autopath = System.Windows.Forms.Application.ExecutablePath;
                autopath = Path.ChangeExtension(autopath, ".bit");
                mainf.debugprint("\nFpga.isconfig: Auto Config: " + autopath);
                if(config(autopath) >= 0)
                {
                    return true;
                }
                if(config() >= 0)
                {
                    return true;
                }
            }
            mainf.debugprint("\nFpga.isconfig: Configure failed");
            return false;
        }
        mainf.debugprint("\nFpga.isconfig: Can't open USB");
        return false;
    }

    /// <summary>
    /// Returns -3 if another thread holds the Obvevik mutex. The same thread that holds it passes,
    /// because Mutex is re-entrant, and the immediate release only undoes this check. A cancelled
    /// dialog gives an empty path, which FileStream rejects, so that case ends as -21.
    /// </summary>
    public static int config()
    {
        if(!Obvevik.mutex_obvevik.WaitOne(TimeSpan.Zero, false))
        {
            error.ErrorMessageBox(-16);
            mainf.debugprint("\nFpga.config: can't get mutex");
            return -3;
        }
        Obvevik.mutex_obvevik.ReleaseMutex();
        string filepath = bitfileselect();
        return config(filepath);
    }

    /// <summary>
    /// Sends a 5-byte header ('C' plus the file length as 32-bit LE), then the file in chunks of up
    /// to 16384 bytes. Example: 340000 bytes is 0x00053020, sent as 20 30 05 00, followed by 20
    /// full chunks and one of 12320 bytes. Returns 0, -11 when USB cannot open, -15 on a short
    /// write, or -21 on an exception. No acknowledgement is read back.
    /// </summary>
    static int config(string path)
    {
        try
        {
            if(Obvevik.Usb.Open() >= 0)
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                FileStream fs = new FileStream(path, System.IO.FileMode.Open );
                mainf.debugprint("\nFpga.config: Open bit file: " + path);
                int fileLen = (int)fs.Length;
                mainf.debugprint("\nFpga.config: bit file size = " + fileLen + " bytes");

                int MaxPacketSize = 16384;
                byte[] buf = new byte[MaxPacketSize];
                int BytesWritten = 0;

                // The header is built in the chunk buffer and sent before the first chunk
                // overwrites it.
                buf[0]=At91sam.config;
                buf[1]=(byte)(fileLen);
                buf[2]=(byte)(fileLen>>8);
                buf[3]=(byte)(fileLen>>16);
                buf[4]=(byte)(fileLen>>24);
                if ((Obvevik.Usb.WritePipe(buf, 5, ref BytesWritten) < 0) 
                    || (BytesWritten != 5))
                {
                    fs.Close();
                    mainf.debugprint("\nFpga.config: Error while sending config command!");
                    return -15;
                }

                while(fileLen != 0)
                {
                    int bufLen = (MaxPacketSize < fileLen) 
                            ? MaxPacketSize 
                            : fileLen;

                    for(int i = 0; i < bufLen; i++)	
                        buf[i] = (byte)fs.ReadByte();

                    if ((Obvevik.Usb.WritePipe(buf, bufLen, ref BytesWritten) < 0) 
                            || (BytesWritten != bufLen))
                    {
                        fs.Close();
                        mainf.debugprint("\nFpga.config: Error while sending data!");
                        return -15;
                    }  
                    fileLen -= bufLen;
                }
                mainf.debugprint("\nFpga.config: FPGA Config finished  "
                        + ((double)stopWatch.ElapsedTicks / Stopwatch.Frequency * 1000.0).ToString("0.0")
                        + " msec");	
                fs.Close();
                stopWatch.Stop();
            }
            else
            {
                mainf.debugprint("\nFpga.config: Can't open USB");
                return -11;
            }
         }
        catch (Exception e)
        {
            mainf.debugprint("\nFpga.config: e=" + e.Message);
            return -21;
        }
        return 0;
    }

    public static string bitfileselect()
    {
        string filepath = "";
        OpenFileDialog openFileDialog1 = new OpenFileDialog();
        openFileDialog1.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
        openFileDialog1.Filter = "BIT ファイル (*.bit)|*.bit|すべてのファイル (*.*)|*.*" ;
        openFileDialog1.FilterIndex = 1 ;
        openFileDialog1.Title = "FPGA をコンフィグする BIT ファイルを選択してください";
        if(openFileDialog1.ShowDialog() == DialogResult.OK)
        {
            filepath = openFileDialog1.FileName;
        }
        else
        {
            mainf.debugprint("\nFpga.bitfileselect: No file selected");
        }
        return filepath;
    }

    /// <summary>
    /// Sends the header ('W', address as 16-bit LE, size as 16-bit LE) and then size bytes of WBuf.
    /// Returns size, or -15 if either write comes up short, including the -12 invalid-handle case,
    /// where BytesWritten stays 0.
    /// </summary>
    public static int Write(int adrs, int size, byte[] WBuf)
    {
        try
        {
            cmd_w[1] = (byte)(adrs);
            cmd_w[2] = (byte)(adrs >> 8);
            cmd_w[3] = (byte)(size);
            cmd_w[4] = (byte)(size >> 8);

            int BytesWritten = 0;
            Obvevik.Usb.WritePipe(cmd_w, 5, ref BytesWritten);
            if(BytesWritten != 5)return -15;
            Obvevik.Usb.WritePipe(WBuf, size, ref BytesWritten);
            if(BytesWritten != size)return -15;
            return BytesWritten;
        }
        catch (Exception e)
        {
            mainf.debugprint("\nFpga.Write: e=" + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Splits data into 4 little-endian bytes and sends the first size of them. Example: size 2
    /// with data 0x1234 sends 34 12. Returns -2 for sizes above 4.
    /// </summary>
    public static int Write(int adrs, int size, int data)
    {
        if(size > 4)return -2;

        try
        {
            byte[] WBuf = new byte[4];		
            for(int i = 0; i < 4; i++)
            {
                WBuf[i] = (byte)(data);
                data >>= 8;	
            }
            return Write(adrs, size, WBuf);
        }
        catch (Exception e)
        {
            mainf.debugprint("\nFpga.Write: e=" + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Reads 1..3 bytes and assembles them little-endian. Example: {0x34,0x12} becomes 0x1234. The
    /// result is at most 0xFFFFFF and never negative, so any negative return is an error code
    /// passed through from Read1, and sizes above 3 give -2.
    /// </summary>
    public static int Read(int adrs, int size)
    {
        if(size > 3)return -2;
        cmd_r[0] = At91sam.read;
        byte[] buf = new byte[4];			
        int ReadBytes = 0;
        if((ReadBytes = Read1(adrs, size, buf)) < 0)return ReadBytes;        // read size= "size"	

        int data = 0;
        for(int i=size-1; i>=0; i--)
        {
            data = (data << 8) + buf[i];			
        }
        return data;
    }

    public static int Read(int adrs, int size, byte[] pBuffer)
    {
        cmd_r[0] = At91sam.read;
        return (Read1(adrs, size, pBuffer));
    }

    /// <summary>
    /// Polls bit 0 of the memcontrol byte with no limit on iterations until it reads 0, then does a
    /// block read. A failed status read ends the wait and returns its error code.
    /// </summary>
    public static int Readready(int adrs, int size, byte[] pBuffer)
    {
        while(true)
        {		
            int status = Read(memcontrol, 1);
            if(status < 0)return status;
            if((status & 1) == 0)
            {
                break;
            }
        }   

        return (Read(adrs, size, pBuffer));
    }

    /// <summary>
    /// Sends the 5-byte 'R' header and then expects exactly size bytes through ReadPipe. Returns
    /// size, -15 if the header write was short, -14 for any other byte count, or -1 on an
    /// exception.
    /// </summary>
    static int Read1(int adrs, int size, byte[] pBuffer)
    {
        try
        {
            cmd_r[1] = (byte)(adrs);
            cmd_r[2] = (byte)(adrs >> 8);
            cmd_r[3] = (byte)(size);
            cmd_r[4] = (byte)(size >> 8);
			
            int BytesWritten = 0;
            Obvevik.Usb.WritePipe(cmd_r, cmd_r.Length, ref BytesWritten);
            if(BytesWritten != cmd_r.Length)
            {
                mainf.debugprint("\nFpga.Read1: Error  BytesWritten="+ BytesWritten.ToString());
                return -15;
            }
            int BytesRead = 0;
            if((BytesRead = Obvevik.Usb.ReadPipe(pBuffer, size))!=size)return -14;
            return BytesRead;
        }
        catch (Exception e)
        {
            mainf.debugprint("\nFpga.Read1: e=" + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Returns the memcontrol byte as 0..255, or -14 if the read fails.
    /// </summary>
    public static int ReadStatus()
    {
        byte[] buf = new byte[1];		
        if(Read(Fpga.memcontrol, 1, buf) < 0)return -14;
        return buf[0];
    }
}  
     }
}
