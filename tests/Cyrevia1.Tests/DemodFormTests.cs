/*
 * Opens the demodulator window from the main window and checks that its settings reach the FPGA
 * registers and the preamp, and that its buttons load FIR and IIR coefficients. The tests also
 * check that the AGC thread follows the input level, holds the board while it runs and lets go of
 * it when suspended or closed. Open first writes known values to the registers the window sets, so
 * a match afterwards proves the window wrote them. The AGC test calls Ui.Run once per step and
 * waits between steps, so the thread can run in between.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OBVEVIK.Tests
{
    public class DemodFormTests
    {
        static int Reg(int adrs, int size)
        {
            // The upper bytes of the 4-byte buffer stay zero, so a 2-byte register comes back as
            // its unsigned value.
            byte[] b = new byte[4];
            Obvevik.Fpga.Read(adrs, size, b);
            return BitConverter.ToInt32(b, 0);
        }

        /// <summary>
        /// The frequency is divided by the DDS step and truncated, which is the word the window is
        /// expected to write.
        /// </summary>
        static int Dds(double freq) { return (int)(freq / Obvevik.Fpga.ddsdeltaf); }

        // Clears the registers the window sets, then opens it from the main window.
        static DemodForm Open(MainForm mf)
        {
            Obvevik.Open();
            // These values differ from what the window writes when it opens, so each assert after
            // opening sees a fresh write.
            Obvevik.Fpga.Write(Obvevik.Fpga.dds0, 4, 0);
            Obvevik.Fpga.Write(Obvevik.Fpga.pcm1754, 2, 0xffff);
            Obvevik.Fpga.Write(Obvevik.Fpga.iir + 480, 4, 0);
            Obvevik.Close();
            return (DemodForm)Ui.Menu(mf, "復調器");
        }

        static ComboBox Combo(Form d, string name) { return Ui.Find<ComboBox>(d, name); }

        [Fact]
        public void OpeningAppliesSettings()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var d = Open(mf);
                // Index 15 of the frequency table is 14M, and the default step, index 7, is 1k,
                // which is used below.
                Assert.Equal("14M", Combo(d, "comboBox_freq").Text);
                Assert.Equal(Dds(14e6), Reg(Obvevik.Fpga.dds0, 4));
                // The mode code sits in both bytes and the gain goes in from bit 4 as its index
                // minus one: CW/DATA is 0x0202, and the 0 dB entry, index 1, adds (1-1)<<4 = 0.
                Assert.Equal(0x0202, Reg(Obvevik.Fpga.pcm1754, 2));      // CW/DATA, 0 dB
                Assert.Equal(0x0100, Reg(Obvevik.Fpga.iir + 480, 4));
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void StepButtonsModeAndGainReachBoard()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var d = Open(mf);
                Ui.Find<Button>(d, "button_freqplus").PerformClick();
                // This is 14M plus the default 1k step.
                Assert.Equal("14.001M", Combo(d, "comboBox_freq").Text);
                Assert.Equal(Dds(14.001e6), Reg(Obvevik.Fpga.dds0, 4));
                Combo(d, "comboBox_freqstep").Text = "10k";
                Ui.Find<Button>(d, "button_freqminus").PerformClick();
                Ui.Find<Button>(d, "button_freqminus").PerformClick();
                // 14.001M minus two 10k steps is 13.981M.
                Assert.Equal("13.981M", Combo(d, "comboBox_freq").Text);
                Assert.Equal(Dds(13.981e6), Reg(Obvevik.Fpga.dds0, 4));
                Combo(d, "comboBox_freq").Text = "7.1M";
                // Typing a frequency writes the DDS just as the step buttons do.
                Assert.Equal(Dds(7.1e6), Reg(Obvevik.Fpga.dds0, 4));

                Combo(d, "comboBox_mod").SelectedIndex = 1;                // AM
                Combo(d, "comboBox_gain").SelectedIndex = 3;               // 12 dB
                // AM adds 0, so only the gain is left: 12 dB is index 3, and (3-1)<<4 = 0x20.
                Assert.Equal(2 << 4, Reg(Obvevik.Fpga.pcm1754, 2));
                Combo(d, "comboBox_mod").SelectedIndex = 3;                // SSB-U
                // Changing the mode keeps the gain bits; SSB-U adds 0x0303 and SSB-L adds 0x0101.
                Assert.Equal((2 << 4) + 0x0303, Reg(Obvevik.Fpga.pcm1754, 2));
                Combo(d, "comboBox_mod").SelectedIndex = 2;                // SSB-L
                Assert.Equal((2 << 4) + 0x0101, Reg(Obvevik.Fpga.pcm1754, 2));
                mf.Close();
            });
        }

        [Fact]
        public void PreampFrequencyTablesAndInterpolation()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var d = Open(mf);
                // Index 5 of the preamp frequency table is 12M.
                Combo(d, "comboBox_prefreq").SelectedIndex = 5;            // 12M
                Assert.Equal("3", Combo(d, "comboBox_band").Text);
                Assert.Equal("160", Combo(d, "comboBox_tune1").Text);
                Assert.Equal("180", Combo(d, "comboBox_tune2").Text);
                Assert.Equal("160", Combo(d, "comboBox_tune3").Text);
                // The band combo shows index 3 while the preamp receives its code prebandtbl[3] =
                // 0x04; the Preamp line must also be the last one logged before the board is
                // closed.
                Assert.EndsWith("Obvevik.Preamp:band=4 preampgain=70 tune1=160 tune2=180 tune3=160 tune4=0",
                    Ui.Log(mf).Substring(0, Ui.Log(mf).LastIndexOf("\nObvevik.Close")));

                var auto = Ui.Find<CheckBox>(d, "checkBox_autofreqadj");
                auto.Checked = true;
                // With automatic adjustment, 13M lies halfway between the 12M and 14M entries, so
                // each tune value is interpolated between theirs; band index 4 goes out as 0x08.
                Combo(d, "comboBox_freq").Text = "13M";                   // half way from 12M to 14M
                Assert.Equal("4", Combo(d, "comboBox_band").Text);
                Assert.Equal("91", Combo(d, "comboBox_tune1").Text);
                Assert.Equal("140", Combo(d, "comboBox_tune2").Text);
                Assert.Equal("92", Combo(d, "comboBox_tune3").Text);
                Assert.Contains("band=8 preampgain=70 tune1=91 tune2=140 tune3=92", Ui.Log(mf));

                auto.Checked = false;                                      // back to the 12M point
                Assert.Equal("160", Combo(d, "comboBox_tune1").Text);
                Combo(d, "comboBox_tune1").Text = "170";
                Combo(d, "comboBox_prefreq").SelectedIndex = 6;
                // A hand-entered tune value is stored in the selected table entry: switching to
                // the 10M entry shows its own value, and switching back restores 170.
                Assert.Equal("92", Combo(d, "comboBox_tune1").Text);
                Combo(d, "comboBox_prefreq").SelectedIndex = 5;
                Assert.Equal("170", Combo(d, "comboBox_tune1").Text);
                mf.Close();
            });
        }

        // Opens the window with the stand-in receiving `signal` (null: its default, a weak one) and selects AGC.
        static DemodForm StartAgc(MainForm mf, string signal)
        {
            Environment.SetEnvironmentVariable("CYREVIA1_SIGNAL", signal);
            Ui.Run(() => Obvevik.Usb.Close());                             // read again when the pipes reopen
            // Selecting gain index 0, AGC, starts the window's AGC thread.
            var d = Ui.Run(() =>
            {
                var f = Open(mf);
                Obvevik.Fpga.Write(768, 2, 0x3000);                        // ADC level 3
                Combo(f, "comboBox_gain").SelectedIndex = 0;               // AGC
                return f;
            });
            // Waiting outside Ui.Run gives the AGC thread 600 ms to run and update the labels
            // before they are read.
            Ui.Wait(600);
            return d;
        }

        // A level label as a number; each must be finite.
        static double Level(Form d, string label)
        {
            // The label text is read on the UI thread, and the " dB" suffix is stripped before
            // parsing.
            double v = double.Parse(Ui.Run(() => Ui.Find<Label>(d, label).Text).Replace(" dB", ""));
            Assert.False(double.IsNaN(v) || double.IsInfinity(v), label + " = " + v);
            return v;
        }

        static double Levels(Form d)
        {
            Level(d, "label_level");
            // label_leveliir must exceed 1 even with no signal; label_signal is returned so that
            // input levels can be compared.
            Assert.True(Level(d, "label_leveliir") > 1);
            Level(d, "label_gain2");
            return Level(d, "label_signal");
        }

        [Fact]
        public void AgcFollowsSignalSuspendsAndStops()
        {
            var mf = Ui.Run(() => Ui.Main());
            try
            {
                var none = StartAgc(mf, "0");                              // no signal: the level reads 0
                Levels(none);
                var agc = Ui.Run(() => Ui.Field<Thread>(none, "TAgc"));
                Ui.Run(() => none.Close());
                // The thread is taken from the private TAgc field before the window closes, and
                // closing must end it within 3 s.
                Assert.True(agc.Join(3000));

                var weak = StartAgc(mf, null);
                double weakSignal = Levels(weak);
                // A weak signal still needs gain, so label_gain1 is positive.
                Assert.True(Level(weak, "label_gain1") > 0);
                agc = Ui.Run(() => Ui.Field<Thread>(weak, "TAgc"));
                Ui.Run(() => weak.Close());
                Assert.True(agc.Join(3000));
                int logged = Ui.Run(() => Ui.Log(mf)).Length;              // closing logs the aborted thread

                var d = StartAgc(mf, "50000");
                // The stronger input must read higher than the weak one.
                Assert.True(Levels(d) > weakSignal);
                Ui.Run(() => Assert.Equal("-24.0 dB", Ui.Find<Label>(d, "label_adlevel").Text));
                Assert.False(Ui.BoardFree());                              // the AGC thread holds the board
                Ui.Run(() => Combo(d, "comboBox_freq").Text = "7M");       // suspends it, sets, resumes
                // The new frequency reaches the DDS while the thread is paused.
                Ui.Run(() => Assert.Equal(Dds(7e6), Reg(Obvevik.Fpga.dds0, 4)));
                Ui.Wait(300);
                // After the wait the thread has resumed and holds the board again.
                Assert.False(Ui.BoardFree());

                // No exception text, marked by "e=", may appear in the log after the weak window
                // closed.
                Assert.DoesNotContain("e=", Ui.Run(() => Ui.Log(mf)).Substring(logged));
                Ui.Run(() => Ui.Raise(d, "OnDeactivate", EventArgs.Empty));
                Ui.Wait(500);
                // Deactivating the window suspends AGC, and the board must be free within 500 ms.
                Assert.True(Ui.BoardFree());                               // suspended

                agc = Ui.Run(() => Ui.Field<Thread>(d, "TAgc"));
                Ui.Run(() => d.Close());
                Assert.True(agc.Join(3000));
                // Closing ends the thread and leaves the board free.
                Assert.True(Ui.BoardFree());
            }
            finally
            {
                // Clearing the variable and closing the pipes lets later tests start from the
                // default signal.
                Environment.SetEnvironmentVariable("CYREVIA1_SIGNAL", null);
                Ui.Run(() => Obvevik.Usb.Close());
                Ui.Run(() => mf.Close());
            }
        }

        [Fact]
        public void FirCoefficientsWrittenToFpga()
        {
            string txt = Path.GetTempFileName();
            // The blank line and "abc" are skipped, so three coefficients fill the first three
            // words and the fourth keeps the zero written beforehand.
            File.WriteAllText(txt, "0.5\n\nabc\n-0.25\n0.001\n");
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var d = Open(mf);
                Obvevik.FirWrite(0, 16, new byte[16]);
                Ui.Answer(txt);
                Ui.Find<Button>(d, "button_fir").PerformClick();
                byte[] b = new byte[16];
                Obvevik.FirRead(0, 16, b);
                // Each coefficient is multiplied by 131072, has 0.5 added and is then truncated:
                // 0.5 gives 65536, -0.25 gives -32767 because truncation goes toward zero, and
                // 0.001 gives 131.
                Assert.Equal((int)(0.5 * 131072 + 0.5), BitConverter.ToInt32(b, 0));
                Assert.Equal((int)(-0.25 * 131072 + 0.5), BitConverter.ToInt32(b, 4));
                Assert.Equal((int)(0.001 * 131072 + 0.5), BitConverter.ToInt32(b, 8));
                Assert.Equal(0, BitConverter.ToInt32(b, 12));
                Assert.True(Ui.BoardFree());
                mf.Close();
            });
        }

        [Fact]
        public void IirSectionWrittenNormalisedAndCancelChangesNothing()
        {
            string txt = Path.GetTempFileName();
            File.WriteAllText(txt, "1\n2\n3\n2\n4\n6\n");                  // b0 b1 b2 a0 a1 a2
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var d = Open(mf);
                // Zeroing the words first makes any write by the cancelled click visible.
                Obvevik.IirWrite(0, 32, new byte[32]);
                var button = Ui.Find<Button>(d, "button_iir0");
                // A null answer cancels the file choice; the click logs it and writes nothing.
                Ui.Answer((string)null);
                button.PerformClick();
                Assert.EndsWith("No file selected", Ui.Log(mf));
                byte[] b = new byte[32];
                Obvevik.IirRead(0, 32, b);
                Assert.All(b, x => Assert.Equal(0, x));

                Ui.Answer(txt);
                button.PerformClick();
                Obvevik.IirRead(0, 32, b);
                // Every value is divided by a0 = 2; the a0 slot is written as 0 and a1 and a2 are
                // negated, so 4/2 gives -2 and 6/2 gives -3, and the last two words stay 0.
                // Scaling by 131071/4 with truncation turns 0.5 into 16383.
                double[] want = { 0.5, 1, 1.5, 0, -2, -3, 0, 0 };
                for (int k = 0; k < 8; k++)
                    Assert.Equal((int)(want[k] * 131071d / 4), BitConverter.ToInt32(b, k * 4));
                mf.Close();
            });
        }
    }
}
