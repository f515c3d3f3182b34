/*
 * Tests Obvevik's board access on the shared UI thread. Open takes the board's mutex and the USB
 * link, Close gives both back, and between the two calls the FPGA registers, memory, radio
 * settings, SD blocks and LCD are used. One test shows Open reconfiguring an FPGA whose signature
 * was cleared, asking for the .bit file through a dialog. Another holds the mutex from a second
 * thread and checks that Open then fails with a logged message. Ui.BoardFree probes the mutex from
 * another thread, because the owning UI thread could simply re-enter it.
 */
using System.Threading;
using Xunit;

namespace OBVEVIK.Tests
{
    public class ObvevikTests
    {
        [Fact]
        public void OpenHoldsBoardUntilClose()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Assert.True(Obvevik.Open());
                Assert.True(Obvevik.Usb.isOpen);
                // Open keeps holding the mutex after it returns; only Close releases it.
                Assert.False(Ui.BoardFree());
                Obvevik.Close();
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void OpenConfiguresFpgaThatIsNotConfigured()
        {
            string bit = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(bit, new byte[20000]);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Assert.True(Obvevik.Open());
                // Writing one zero byte over the signature makes the next Open see an unconfigured
                // FPGA.
                Obvevik.Fpga.Write(Obvevik.Fpga.signature, 1, 0);           // the FPGA lost its configuration
                Obvevik.Close();
                Ui.Answer(bit);                                             // no .bit beside the program: asks for one
                Assert.True(Obvevik.Open());
                Obvevik.Close();
                string log = Ui.Log(mf);
                Assert.Contains("Fpga.isconfig: Auto Config:", log);
                Assert.Contains("Fpga.config: bit file size = 20000 bytes", log);
                // After the automatic configuration, the signature's first byte reads as 'A'
                // again.
                Assert.Equal('A', Obvevik.Fpga.Read(Obvevik.Fpga.signature, 1));
                mf.Close();
            });
        }

        [Fact]
        public void OpenRefusedWhileAnotherThreadHoldsBoard()
        {
            var m = Ui.Board;
            var held = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            // A second thread takes the mutex and keeps it until done is set; waiting on held
            // makes sure it really holds the mutex before Open is tried.
            var t = new Thread(() => { m.WaitOne(); held.Set(); done.WaitOne(); m.ReleaseMutex(); });
            t.Start();
            held.WaitOne();
            try
            {
                Ui.Run(() =>
                {
                    var mf = Ui.Main();
                    // Queues an OK for the message box that the refused Open is expected to show.
                    Ui.Answer("OK");
                    Assert.False(Obvevik.Open());
                    Assert.EndsWith("Obvevik.Open: can't get mutex", Ui.Log(mf));
                    mf.Close();
                });
            }
            finally
            {
                // Done in finally so a failed assertion still frees the board for the tests that
                // follow; ReleaseMutex must run on the thread that took the mutex, hence the
                // signal instead of a release here.
                done.Set();
                t.Join();
            }
        }

        [Fact]
        public void FpgaRegistersWriteThenRead()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Assert.True(Obvevik.Open());
                // Write returns the byte count, and 0xabcdef spans 3 bytes; reading one byte at
                // 0x1235 must give the middle byte, 0xcd.
                Assert.Equal(3, Obvevik.Fpga.Write(0x1234, 3, 0xabcdef));
                Assert.Equal(0xabcdef, Obvevik.Fpga.Read(0x1234, 3));
                Assert.Equal(0xcd, Obvevik.Fpga.Read(0x1235, 1));
                byte[] w = { 1, 2, 3, 4, 5, 6, 7, 8 }, r = new byte[8];
                Assert.Equal(8, Obvevik.MemoryWrite(8, w));
                Assert.Equal(8, Obvevik.MemoryRead(8, r));
                Assert.Equal(w, r);
                Assert.Equal(-2, Obvevik.Fpga.Read(0x1234, 4));            // at most 3 bytes as an int
                // Five bytes is likewise refused with -2.
                Assert.Equal(-2, Obvevik.Fpga.Write(0x1234, 5, 0));
                Obvevik.Usb.Close();                                        // the board is gone: no endless wait for ready
                int ready = 0;
                // Runs on a background thread with a 2-second limit, so a read that waits forever
                // for ready fails the test instead of hanging it; a negative return is the
                // expected error.
                var t = new Thread(() => ready = Obvevik.MemoryReadready(new byte[2048])) { IsBackground = true };
                t.Start();
                bool returned = t.Join(2000);
                if (!returned) t.Abort();
                Assert.True(returned && ready < 0);
                Obvevik.Close();
                mf.Close();
            });
        }

        [Fact]
        public void RadioSettingsAndSdBlock()
        {
            string sd = System.IO.Path.GetTempFileName();
            // 1024 bytes make two 512-byte blocks, and block 1 starts at byte 512, so its first
            // byte must be 0x5a.
            byte[] image = new byte[1024];
            image[512] = 0x5a;                                              // block 1 differs from block 0
            System.IO.File.WriteAllBytes(sd, image);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                Assert.True(Obvevik.Open());
                // Each value written here must come back from RadioRead: 7100000 as freq, and the
                // others at item[2, 3] and item[5, 0].
                Obvevik.RadioWrite(0, 0, 7100000);
                Obvevik.RadioWrite(2, 3, 5);
                Obvevik.RadioWrite(5, 0, 9);
                int freq = 0;
                int[,] item = new int[6, 4];
                Obvevik.RadioRead(ref freq, item);
                Assert.Equal(7100000, freq);
                Assert.Equal(5, item[2, 3]);
                Assert.Equal(9, item[5, 0]);
                byte[] block = new byte[512];
                // The SD read takes its image from this variable, which is cleared right after so
                // other tests do not see it.
                System.Environment.SetEnvironmentVariable("CYREVIA1_SD", sd);
                Assert.Equal(512, Obvevik.SDReadBlock(1, block));
                System.Environment.SetEnvironmentVariable("CYREVIA1_SD", null);
                Assert.Equal(0x5a, block[0]);
                Obvevik.Lcd(System.Text.Encoding.ASCII.GetBytes("7.100MHz"));
                Obvevik.RadioRead(ref freq, item);                         // still in step after the LCD text
                Assert.Equal(7100000, freq);
                Obvevik.Close();
                mf.Close();
            });
        }
    }
}
