/*
 * Drives the main window the way a user would, with every step on the one UI thread that Ui.Run
 * provides. Each test opens the window, clicks its menu items, feeds file paths to the dialogs
 * they open through Ui.Answer, and checks the text each action leaves in the debug log. The
 * firmware tests switch the board into its bootloader by closing the USB link and setting an
 * environment variable, and they undo that in a finally block so later tests find a normal board.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBVEVIK.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartShowsLogAndMenuOpensWindows()
        {
            Ui.Run(() =>
            {
                // Creating the main window registers it as Obvevik.mainf, and the next assert
                // checks that.
                var mf = Ui.Main();
                Assert.Same(mf, Obvevik.mainf);
                mf.debugprint("\nhello");
                Assert.EndsWith("hello", Ui.Log(mf));
                // Ui.Menu returns only a window that was not open before the click, so the type
                // checks below prove that each click opened a new form of the expected kind.
                var demod = Ui.Menu(mf, "復調器");
                var flash = Ui.Menu(mf, "DataFlash");
                Assert.IsType<DemodForm>(demod);
                Assert.IsType<DataFlashForm>(flash);
                Assert.True(demod.Visible && flash.Visible);
                mf.Close();                                                // closes its windows too
                Assert.True(demod.IsDisposed && flash.IsDisposed);
            });
        }

        [Fact]
        public void DebugprintFromAnotherThreadReachesLog()
        {
            // The window is built on the UI thread and handed out, so the worker below calls
            // debugprint from a thread that does not own the log control.
            var mf = Ui.Run(() => Ui.Main());
            var t = new System.Threading.Thread(() => mf.debugprint("\nfrom worker"));
            t.Start();
            t.Join();
            // Gives the UI thread time and one message-pump pass to apply anything the worker
            // posted; the log is then read through Ui.Run because the control belongs to that
            // thread.
            Ui.Wait(100);
            Assert.EndsWith("from worker", Ui.Run(() => Ui.Log(mf)));
            Ui.Run(() => mf.Close());
        }

        [Fact]
        public void VersionMenuLogsBoardVersion()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Ui.Menu(mf, "バージョン");
                Assert.Contains("AT91SAM Version: CYREVIA-1 board stand-in", Ui.Log(mf));
                // Once the menu action has finished, no thread may still hold the board's mutex.
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void FpgaConfigFromBitFile()
        {
            string bit = Path.GetTempFileName();
            // 40000 bytes counting from 0 to 255 over and over; the log must report exactly that
            // size.
            File.WriteAllBytes(bit, Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray());
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                // Queues the file path for the open-file dialog that the menu click shows.
                Ui.Answer(bit);
                Ui.Menu(mf, "FPGA コンフィグ");
                Assert.Contains("bit file size = 40000 bytes", Ui.Log(mf));
                Assert.Contains("FPGA Config finished", Ui.Log(mf));
                // After configuration, the first byte of the FPGA's signature must be 'A'.
                byte[] sig = new byte[12];
                Obvevik.signature(sig);
                Assert.Equal((byte)'A', sig[0]);
                mf.Close();
            });
        }

        [Fact]
        public void FirmwareWriteInBootloader()
        {
            string bin = Path.GetTempFileName();
            // 300 bytes split into 128-byte pages gives 128 + 128 + 44, which the three page lines
            // in the log check.
            File.WriteAllBytes(bin, Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray());
            string big = Path.GetTempFileName();
            File.WriteAllBytes(big, new byte[0x40000 + 1]);                 // larger than the AT91SAM's flash
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Obvevik.Usb.Close();        // the board restarts in its bootloader
                // Set after the USB close so the board comes back as the bootloader; the finally
                // block clears it so later tests see a normal board.
                Environment.SetEnvironmentVariable("CYREVIA1_BOOTLOADER", "1");
                try
                {
                    Ui.Answer(bin);
                    Ui.Menu(mf, "AT91SAM ファームウェア書込");
                    // Drops the link again so WriteFlash starts from a fresh connection, and the
                    // file one byte over 0x40000 must be refused.
                    Obvevik.Usb.Close();
                    Assert.False(Obvevik.At91sam.WriteFlash(big));
                }
                finally
                {
                    Obvevik.Usb.Close();
                    Environment.SetEnvironmentVariable("CYREVIA1_BOOTLOADER", null);
                }
                string log = Ui.Log(mf);
                Assert.Contains("bin file size = 300 bytes", log);
                Assert.Contains("Flashing page 0 ( 128 Bytes)  OK", log);
                Assert.Contains("Flashing page 1 ( 128 Bytes)  OK", log);
                // The last page holds the remaining 300 - 256 = 44 bytes.
                Assert.Contains("Flashing page 2 ( 44 Bytes)  OK", log);
                Assert.DoesNotContain("Wrong checksum", log);
                Assert.Contains("Flash program finished", log);
                mf.Close();
            });
        }

        [Fact]
        public void FirmwareWriteOutsideBootloaderHasNoStartCode()
        {
            string bin = Path.GetTempFileName();
            File.WriteAllBytes(bin, new byte[10]);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Ui.Answer(bin);
                Ui.Menu(mf, "AT91SAM ファームウェア書込");
                // Without the bootloader variable no start code arrives, so no page may be
                // written.
                Assert.Contains("No start code from USB", Ui.Log(mf));
                Assert.DoesNotContain("Flashing page", Ui.Log(mf));
                mf.Close();
            });
        }
    }
}
