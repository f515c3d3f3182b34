/*
 * Drives the DataFlash window through its buttons and checks the results by reading the flash
 * directly over SPI. Each test erases the chip, opens the window from the main window's menu,
 * supplies dialog answers, clicks, and then compares raw header bytes or the window's text. A file
 * header seen here is a type byte followed by a three-byte length, low byte first, and each file
 * starts on the next 0x1000 boundary after the previous one. Every test also checks that the board
 * has been released.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace OBVEVIK.Tests
{
    public class DataFlashFormTests
    {
        /// <summary>
        /// Sends the bytes as a single SPI transfer and reads nothing back.
        /// </summary>
        static void Spi(params byte[] w) { Obvevik.SpiWR(0, w.Length, 0, w, null); }

        static byte[] Flash(int adrs, int n)
        {
            byte[] r = new byte[n];
            // Command 3 is followed by the address as three bytes, most significant first, and n
            // bytes are then read into r; for example 0x1230 goes out as 00 12 30.
            Obvevik.SpiWR(0, 4, n, new byte[] { 3, (byte)(adrs >> 16), (byte)(adrs >> 8), (byte)adrs }, r);
            return r;
        }

        static void Program(int adrs, params byte[] data)
        {
            // Command 6 goes out as its own transfer before each program command 2, and the data
            // follow the address bytes in the same transfer as the command.
            Spi(6);
            Spi(new byte[] { 2, (byte)(adrs >> 16), (byte)(adrs >> 8), (byte)adrs }.Concat(data).ToArray());
        }

        // An erased DataFlash and the window opened from the main window.
        static DataFlashForm Open(MainForm mf)
        {
            // Open and Close wrap the direct SPI use, so the board is released again before the
            // window opens it; the erased chip reads back 0xff, which the tests treat as empty.
            Obvevik.Open();
            Spi(6);
            Spi(0x60);
            Obvevik.Close();
            return (DataFlashForm)Ui.Menu(mf, "DataFlash");
        }

        static void Click(Form f, string name) { Ui.Find<Button>(f, name).PerformClick(); }

        static string Text(Form f) { return Ui.Find<RichTextBox>(f, "richTextBox1").Text; }

        /// <summary>
        /// With null text the file is not created, so that path serves only as the destination to
        /// save to.
        /// </summary>
        static string TempFile(string ext, string text)
        {
            string fn = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
            if (text != null) File.WriteAllText(fn, text);
            return fn;
        }

        [Fact]
        public void RadioMemWrittenThenReadBack()
        {
            // Page lines (000, 300) carry only a name, while channel lines carry every field of
            // the header line; the page name AM BCST has seven characters and comes back padded to
            // eight.
            string list = "//番号,ページ名or放送局名,周波数,Demode,HPF,LPF,Notch,Noise Can,FIR,AGC\n"
                + "000,AM BCST,,,,,,,,\n"
                + "1,NHK1    ,594000,1,2,3,0,0,1,2\n"
                + "2,TBS     ,954000,1,2,3,4,5,6,3\n"
                + "300,HAM 40M ,,,,,,,,\n"
                + "7,CW      ,7010000,0,7,31,31,7,7,1\n";
            string src = TempFile(".txt", list), dst = TempFile(".txt", null);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var f = Open(mf);
                Ui.Answer(src);
                Click(f, "button_writeradiomem");
                // Bytes 1 to 3 are the length, low byte first: 00 a0 00 is 0xa000.
                Assert.Equal(new byte[] { 0x32, 0x00, 0xa0, 0x00 }, Flash(0, 4));   // 40960 bytes
                Ui.Answer(dst);
                Click(f, "button_readradiomem");
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
            // The blank lines and // comment lines written by the read are dropped, so only the
            // data lines have to survive the round trip.
            var lines = File.ReadAllLines(dst).Where(l => l != "" && !l.StartsWith("//")).ToArray();
            Assert.Equal(new[] {
                "000,AM BCST ,,,,,,,,",
                "1,NHK1    ,594000,1,2,3,0,0,1,2",
                "2,TBS     ,954000,1,2,3,4,5,6,3",
                "300,HAM 40M ,,,,,,,,",
                "7,CW      ,7010000,0,7,31,31,7,7,1" }, lines);
        }

        [Fact]
        public void FileSystemListsFilesUpToFreeSpace()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var f = Open(mf);
                // The entries chain by length: 0x0000 plus the 4-byte header plus 0xa000 rounds up
                // to 0xb000; the deleted entry, type 0 with 16 bytes, leads to 0xc000; the FIR
                // file of 0x1000 bytes ends just past 0xd000, so the free space starts at 0xe000.
                Program(0x00000, 0x32, 0x00, 0xa0, 0x00);                  // radio memory, 40960 bytes
                Program(0x0b000, 0x00, 0x10, 0x00, 0x00);                  // deleted, 16 bytes
                Program(0x0c000, 0x33, 0x00, 0x10, 0x00);                  // FIR, 4096 bytes
                Click(f, "button_fsread");
                string t = Text(f);
                int a = t.IndexOf("ラジオメモリー:00000"), b = t.IndexOf("-消去済み-   :0b000");
                int c = t.IndexOf("FIR係数データ :0c000"), e = t.IndexOf("-終了(空き)- :0e000");
                // The order of the four entries in the text proves that each one was reached by
                // following the chain.
                Assert.True(a > 0 && a < b && b < c && c < e, t);
                Assert.True(Ui.BoardFree());

                Program(0x0e000, 0x34, 0xff, 0xff, 0x7f);                  // runs past the end
                Click(f, "button_fsread");
                // The listing must then end with the broken-file-system message instead of a
                // free-space line, and the board must still be released.
                Assert.EndsWith("ファイルシステムが壊れています", Text(f));
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void Read256BytesAtHexAddress()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var f = Open(mf);
                // The second write at address 0 is there for the invalid-address case below.
                Program(0x01230, 0xde, 0xad, 0xbe, 0xef);
                Program(0x00000, 0x12, 0x34);
                var adrs = Ui.Find<TextBox>(f, "textBox_readadrs");
                adrs.Text = "1230";
                Click(f, "button_read256bytes");
                // 256 bytes from 0x1230 are dumped as sixteen lines of sixteen bytes, 0x1230
                // through 0x1320; bytes that were never programmed read 0xff.
                Assert.Contains("\n01230: de ad be ef ff", Text(f));
                Assert.Contains("\n01320: ff", Text(f));
                Assert.DoesNotContain("\n01330:", Text(f));
                adrs.Text = "xyz";                                         // read from 0
                Click(f, "button_read256bytes");
                Assert.Contains("\n00000: 12 34 ff", Text(f));
                mf.Close();
            });
        }

        [Fact]
        public void WriteEachKindAndReplaceExisting()
        {
            string bit = TempFile(".bit", null);
            File.WriteAllBytes(bit, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
            // A header line, then the eight coefficients i/16 for i = 1 to 8.
            string fir = TempFile(".txt", "LPF,1000,2,3\n" + string.Concat(Enumerable.Range(1, 8).Select(i => (i / 16.0) + "\n")));
            // A header line, then b0 b1 b2 a0 a1 a2.
            string iir = TempFile(".txt", "LPF,2000,1\n1\n2\n3\n2\n4\n6\n");
            // Two entries, each made of an index, a frequency and four values.
            string tun = TempFile(".txt", "1,500000,10,20,30,40\n2,1000000,50,60,70,80\n");
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var f = Open(mf);
                Ui.Answer(bit);
                Click(f, "button_writeconfig");
                Ui.Answer(fir);
                Click(f, "button_writefir");
                Ui.Answer(iir);
                Click(f, "button_writeiir");
                Ui.Answer(tun);
                Click(f, "button_writetuning");
                // The config file of 1000 bytes gets header 31 e8 03 00, which is length 1000, and
                // its own bytes 0, 1, 2 follow at offset 4; each later write takes the next 0x1000
                // sector.
                Assert.Equal(new byte[] { 0x31, 0xe8, 0x03, 0x00, 0, 1, 2 }, Flash(0x0000, 7));
                // The FIR length of 40 is 8 bytes of header fields plus eight 4-byte coefficients,
                // so the first coefficient sits at offset 4 + 8 = 12; it is scaled by 0x20000 and
                // rounded, so 1/16 gives 8192.
                Assert.Equal(new byte[] { 0x33, 40, 0, 0, 1, 3, 0, 2, 0xe8, 0x03 }, Flash(0x1000, 10));
                Assert.Equal((int)(1 / 16.0 * 0x20000 + 0.5), System.BitConverter.ToInt32(Flash(0x1000 + 12, 4), 0));
                // The IIR coefficient at offset 12 is b0 divided by a0, 1/2, scaled by 0x1ffff/4
                // and truncated, which gives 16383.
                Assert.Equal(new byte[] { 0x34, 40, 0, 0, 1, 0, 0, 1, 0xd0, 0x07 }, Flash(0x2000, 10));
                Assert.Equal((int)(0.5 * 0x1ffff / 4.0), System.BitConverter.ToInt32(Flash(0x2000 + 12, 4), 0));
                // The tuning length of 18 is two 9-byte entries: the index, the frequency 500000 =
                // 0x07a120 low byte first, then the four values.
                Assert.Equal(new byte[] { 0x35, 18, 0, 0, 1, 0x20, 0xa1, 0x07, 0x00, 10, 20, 30, 40, 2 }, Flash(0x3000, 14));
                Assert.EndsWith("1c: SPR_Unlock BytePage Success /WP All_Prtct /WE Ready", Text(f).TrimEnd());   // protected again

                Ui.Answer("Yes", bit);                                     // replace the FPGA config data
                Click(f, "button_writeconfig");
                // The old config header is rewritten as type 0, marking it deleted, and the new
                // copy goes to 0x4000, the first free sector.
                Assert.Equal(0x00, Flash(0x0000, 1)[0]);
                Assert.Equal(new byte[] { 0x31, 0xe8, 0x03, 0x00, 0, 1, 2 }, Flash(0x4000, 7));

                Ui.Answer("No");
                Click(f, "button_writetuning");
                // Declining leaves the abort message on the line before the last, keeps the
                // existing tuning file at 0x3000 and writes nothing at 0x5000.
                Assert.EndsWith("中断されました。", Text(f).TrimEnd().Split('\n').Reverse().Skip(1).First());
                Assert.Equal(0x35, Flash(0x3000, 1)[0]);
                Assert.Equal(0xff, Flash(0x5000, 1)[0]);
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void ChipEraseAsksThenErases()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var f = Open(mf);
                Program(0x00000, 0x32, 0x00, 0x10, 0x00);
                Ui.Answer("No");
                Click(f, "button_chiperase");
                Assert.Contains("中断されました。", Text(f));
                // Answering No leaves the programmed header untouched.
                Assert.Equal(0x32, Flash(0, 1)[0]);
                Assert.True(Ui.BoardFree());

                Ui.Answer("Yes");
                Click(f, "button_chiperase");
                // Answering Yes erases the chip, so the first 256 bytes read back as all 0xff.
                Assert.True(Flash(0, 256).All(x => x == 0xff));
                Assert.True(Ui.BoardFree());                               // the AGC thread can open the board
                Click(f, "button_fsread");
                // An erased chip lists only the free-space entry at address 0, followed by the
                // sixteen bytes found there.
                Assert.EndsWith("-終了(空き)- :00000 ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff", Text(f).TrimEnd());
                mf.Close();
            });
        }
    }
}
