/*
 * Windows Forms panel that drives a receiver's demodulator and preamp through the static Obvevik
 * hardware object. Combo-box changes funnel into Setting, which opens the hardware, sends the
 * frequency, the preamp band, tune and gain values and a PCM1754 control word, then closes it.
 * Choosing gain index 0 hands level control to a background Agc thread. That thread loops reading
 * a level from IIR memory, adjusts a coarse ADC gain and a fine gain word, and posts readings to
 * the labels through BeginInvoke. The UI thread and the AGC thread share the hardware through a
 * handshake: the UI raises agcsuspend, the thread closes the hardware and answers with
 * agcsuspended, and it reopens only after agcsuspend is cleared. Buttons load FIR and IIR
 * coefficient text files into filter memory under the same handshake, and preset tables give
 * preamp tuning per frequency range, either looked up directly or linearly interpolated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace OBVEVIK
{
    public class DemodForm : Form
    {
        /// <summary>
        /// Loop flag of the AGC thread. The thread sets it when it starts and clears it in its
        /// finally block; Setting clears it on a switch to fixed gain, and FormClosing clears it
        /// before aborting. While it is true, any hardware access from the UI thread must first
        /// park the thread.
        /// </summary>
        private volatile bool measuring = false;
        /// <summary>
        /// Raised by the change handlers before the hardware is updated and cleared at the end of
        /// Setting. While it is set, the +/- buttons, the preamp-frequency list and the tune boxes
        /// ignore their events, which keeps programmatic rewrites of those boxes from cascading.
        /// </summary>
        private volatile bool setting = false;
        /// <summary>
        /// Request from the UI thread asking the AGC thread to close the hardware and wait; the
        /// thread stays parked until this is cleared.
        /// </summary>
        private volatile bool agcsuspend = false;
        /// <summary>
        /// Acknowledgement from the AGC thread that it has closed the hardware and is parked, so
        /// the UI thread may open it.
        /// </summary>
        private volatile bool agcsuspended = false;
        private MainForm mainf;
        /// <summary>
        /// Demodulation index copied from comboBox_mod by Setting, so the AGC thread can pick the
        /// control-word bits without reading the control: 0 CW/DATA, 1 AM, 2 SSB-L, 3 SSB-U.
        /// </summary>
        private int mod = 0;
        /// <summary>
        /// True until the constructor finishes; handlers fired by the constructor's default
        /// selections skip Setting while it is set.
        /// </summary>
        private bool initializing = true;
        /// <summary>
        /// Started only by Setting, when gain index 0 is chosen and no AGC thread is alive.
        /// </summary>
        private Thread TAgc;
        /// <summary>
        /// Static, so it counts constructions across all DemodForm instances.
        /// </summary>
        private static int wn = 0;

        /// <summary>
        /// Preset preamp band per entry of the preamp-frequency list. freq_Changed reads entries 1
        /// to 16 as segment ends, so the list and these tables need 17 aligned entries.
        /// </summary>
        private int[] bandtable =
            { 5, 4, 4, 4, 4,  3, 3, 3, 3,  2, 2, 2, 2,  1, 1, 1, 1 };
        /// <summary>
        /// Preset Tune1 values, indexed like bandtable. prefreq copies an entry into the box,
        /// freq_Changed interpolates between neighbours, and comboBox_tune1_Changed overwrites the
        /// selected entry in manual mode, so edits last for this form instance.
        /// </summary>
        private int[] tune1table =
            { 0, 179, 132, 69, 22,  160, 92, 46, 11,  180, 109, 62, 12,  152, 100, 63, 7 };
        /// <summary>
        /// Preset Tune2 values with the same indexing and update paths as tune1table.
        /// </summary>
        private int[] tune2table =
            { 0, 195, 150, 130, 100,  180, 160, 140, 120,  200, 130, 80, 40,  210, 120, 60, 8 };
        /// <summary>
        /// Preset Tune3 values with the same indexing and update paths as tune1table.
        /// </summary>
        private int[] tune3table =
            { 0, 192, 138, 71, 24,  160, 95, 46, 10,  190, 111, 62, 13,  155, 100, 64, 11 };

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox comboBox_freq;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox comboBox_mod;
        private System.Windows.Forms.Button button_freqminus;
        private System.Windows.Forms.Button button_freqplus;
        private System.Windows.Forms.ComboBox comboBox_freqstep;
        private System.Windows.Forms.ComboBox comboBox_gain;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label_level;
        private System.Windows.Forms.Label label_gain1;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox comboBox_band;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox comboBox_tune1;
        private System.Windows.Forms.ComboBox comboBox_tune2;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox comboBox_preamp;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox comboBox_tune3;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.ComboBox comboBox_prefreq;
        private System.Windows.Forms.CheckBox checkBox_autofreqadj;
        private System.Windows.Forms.Button button_fir;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox comboBox_tune4;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button button_iir0;
        private System.Windows.Forms.Label label_leveliir;
        private System.Windows.Forms.Button button_iir1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label_gain2;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Button button_iir2;
        private System.Windows.Forms.Label label_signal;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label_adlevel;
        private System.Windows.Forms.Label label14;



        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="mf">メインフォーム</param>
        /////////////////////////////////////////////////////////////////////////////////
        public DemodForm(MainForm mf)
        {
            // Kept for the debugprint calls made from every handler and from the AGC thread.
            mainf = mf;
            wn++;

            InitializeComponent();


            // デフォルトのコンボボックス設定
            comboBox_freq.Items.AddRange(def.demodfreqstrtbl);
            comboBox_freqstep.Items.AddRange(def.demodfreqstepstrtbl);
            comboBox_gain.Items.AddRange(def.demodgainstrtbl);
            comboBox_mod.Items.AddRange(def.demodmodstrtbl);
            // The lists come from the shared def tables; comboBox_prefreq's list also supplies the
            // segment ends that freq_Changed interpolates between.
            comboBox_prefreq.Items.AddRange(def.prefreqstrtbl);

            // デフォルトのコンボボックス位置
            comboBox_freq.SelectedIndex = 15;       // 周波数
            // Each assignment raises the box's change handler. With initializing still true, these
            // handlers raise setting but skip Setting. Once setting is up, the preamp-frequency
            // and tune handlers return early, so no preset table is applied here.
            comboBox_freqstep.SelectedIndex = 7;    // 周波数ステップ
            comboBox_gain.SelectedIndex = 1;        // ゲイン
            comboBox_mod.SelectedIndex = 0;         // 復調方式
            // Index 19 of the preamp list is "70".
            comboBox_preamp.SelectedIndex = 19;     // preampゲイン
            comboBox_prefreq.SelectedIndex = 0;

            // Index 0 picks band "7" and tune value "255" from the designer lists.
            comboBox_band.SelectedIndex = 0;
            comboBox_tune1.SelectedIndex = 0;
            comboBox_tune2.SelectedIndex = 0;
            comboBox_tune3.SelectedIndex = 0;

            // The single hardware update during construction; it also clears setting, which the
            // default selections above left raised.
            Setting();

            Thread.Sleep(1);
            initializing = false;
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// 設定を変更を伝える内部メソッド
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void Setting()
        {
            // A running AGC thread owns the hardware, so ask it to park and poll every 10 ms, for
            // up to 100 rounds (about one second), for its acknowledgement.
            if (measuring)
            {
                mainf.debugprint("\nDemodForm.Setting: measuring");
                agcsuspend = true;  // agc suspend
                int i = 100;
                while ((!agcsuspended) && (i-- != 0)) Thread.Sleep(10);
                // The loop leaves i at -1 only when all 100 rounds expire without agcsuspended; an
                // acknowledgement leaves i at 0 or more. On timeout the request is withdrawn and
                // nothing is written.
                if (i < 0)
                {
                    agcsuspend = false;
                    return;
                }
            }

            // If Open fails, the else branch at the end releases a parked AGC thread.
            if (Obvevik.Open())	        // ハード制御用オブジェクトを開く
            {
                // Values are read from the boxes' text, so typed entries count as well as list
                // picks. gain is the list position: 0 means AGC, and n means fixed step n-1.
                double fq = util.ToDouble(comboBox_freq.Text);
                int gain = comboBox_gain.SelectedIndex;
                mod = comboBox_mod.SelectedIndex;
                int preamp = util.ToInt32(comboBox_preamp.Text);
                int band = util.ToInt32(comboBox_band.Text);
                int tune1 = util.ToInt32(comboBox_tune1.Text);
                int tune2 = util.ToInt32(comboBox_tune2.Text);
                int tune3 = util.ToInt32(comboBox_tune3.Text);
                int tune4 = util.ToInt32(comboBox_tune4.Text);

                // Base control word, written first; in fixed-gain mode it is overwritten below
                // with the gain and mode bits.
                Obvevik.pcm1754_Write(0x0202); // PCM1754制御ワード送信

                Obvevik.dds(0, fq);	     // DDS設定
                Obvevik.Preamp(band, preamp, tune1, tune2, tune3, tune4, 0);

                // Gain index 0 selects AGC. The hardware is closed first because the AGC thread
                // opens it itself; then a parked thread is released, or a new one is started when
                // none is running.
                if (gain == 0) // AGC ∨ 一定レベル 選択
                {
                    // AGC
                    Obvevik.Close();
                    agcsuspend = false;   // AGC resume
                    // measuring is only set inside the thread, so the IsAlive test stops a second
                    // thread from starting between Start and that assignment.
                    if (!measuring && (TAgc == null || !TAgc.IsAlive))
                    {
                        // AGC
                        TAgc = new Thread(this.Agc);
                        TAgc.Start();   // 自動レベル調整開始
                    }
                }
                else
                {
                    byte[] n = new byte[4];

                    // Control word = (gain-1) shifted into bit 4 and up, plus mode bits 0x0202, 0,
                    // 0x0101 or 0x0303. For example, gain index 3 in SSB-U gives (2<<4)+0x0303 =
                    // 0x0323. The AGC thread builds the same word from its own adgain.
                    switch (mod)
                    {
                        case 0:               // CW/DATA
                            Obvevik.pcm1754_Write(((gain - 1) << 4) + 0x0202); break;
                        case 1:               // AM
                            Obvevik.pcm1754_Write(((gain - 1) << 4)); break;
                        case 2:               // SSB-L
                            Obvevik.pcm1754_Write(((gain - 1) << 4) + 0x0101); break;
                        case 3:               // SSB-U
                            Obvevik.pcm1754_Write(((gain - 1) << 4) + 0x0303); break;
                    }

                    // IIR2,3(メインフィルター)の係数設定

                    int work = 0x0100;  // flt1として1を設定(flt_infoを含めると16384*4になる)
                    // 0x0100 = 256 is written little-endian as 00 01 00 00 to word 480. 256 is the
                    // AGC thread's neutral agcgain (0 dB on the gain2 label). It also matches the
                    // 256 scale that load_iircoe uses for the first value of each sixteenth group,
                    // which lands at 480 in block 0.
                    for (int i = 0; i < 4; i++)
                    {
                        n[i] = (byte)work;
                        work >>= 8;
                    }
                    Obvevik.IirWrite(480, 4, n);

                    Obvevik.Close();
                    // In fixed gain a running AGC thread is parked. Releasing it with measuring
                    // false makes it leave its loop and close the hardware before writing
                    // anything, so the fixed gain just written stays in place.
                    if (measuring)
                    {
                        agcsuspend = false;   // AGC resume
                        measuring = false;    // AGCスレッド終了フラグ
                    }
                }
            }
            else agcsuspend = false;   // AGC resume

            // Cleared on success, on a failed Open and in AGC mode; the timeout return above
            // leaves it unchanged.
            setting = false;
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// コンボボックスの変更。変更をハードに通知
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void SettingChanged(object sender, EventArgs e)
        {
            // Shared handler for mode, step, gain, preamp gain and band changes. setting is raised
            // even during construction, so the later default selections are ignored by the guarded
            // handlers.
            mainf.debugprint("\nDemodForm.SettingChanged");
            setting = true;
            if (!initializing) Setting();
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        ///	周波数コンボボックスの変更。プリアンプのチューンを変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void comboBox_freq_Changed(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.comboBox_freq_Changed");

            freq_Changed();
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        ///	周波数コンボボックスの変更。プリアンプのチューンを変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void freq_Changed()
        {
            // Raised before the tune boxes are rewritten, so their TextChanged handlers return
            // early instead of storing the interpolated values in the preset tables.
            setting = true;
            if (checkBox_autofreqadj.Checked)
            {
                double fq = util.ToDouble(comboBox_freq.Text);
                // def.prefreqstrtbl is read as descending segment ends: segment j runs from entry
                // j (a) down to entry j+1 (b). A frequency outside every segment leaves the boxes
                // unchanged. A frequency equal to a shared end matches two segments, and the later
                // segment's values are the ones left.
                for (int j = 1; j < 16; j++)
                {
                    double a = util.ToDouble(def.prefreqstrtbl[j]);
                    double b = util.ToDouble(def.prefreqstrtbl[j + 1]);
                    if (fq <= a && fq >= b)
                    {
                        int iband = bandtable[j];
                        int i1 = tune1table[j];
                        int i2 = tune1table[j + 1];
                        int j1 = tune2table[j];
                        int j2 = tune2table[j + 1];
                        int k1 = tune3table[j];
                        int k2 = tune3table[j + 1];
                        // Linear interpolation from the lower end: at fq = b the result is entry
                        // j+1, and at fq = a it is entry j. For example, j = 1 with fq halfway
                        // gives tune1 132 + (179-132)*0.5 = 155.5, truncated to 155.
                        int itune1 = (int)(i2 + (i1 - i2) * (fq - b) / (a - b));
                        int itune2 = (int)(j2 + (j1 - j2) * (fq - b) / (a - b));
                        int itune3 = (int)(k2 + (k1 - k2) * (fq - b) / (a - b));

                        // Band is not interpolated; it takes segment j's preset.
                        comboBox_band.Text = iband.ToString();
                        comboBox_tune1.Text = itune1.ToString();
                        comboBox_tune2.Text = itune2.ToString();
                        comboBox_tune3.Text = itune3.ToString();
                    }
                }
            }


            if (!initializing) Setting();
        }
        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// 周波数「−」ボタンの反応
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void button_freqminus_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_freqminus_Click");

            // Ignored while a hardware update is pending. Changing the text below fires
            // comboBox_freq_Changed, which re-tunes and calls Setting.
            if (setting) return;          // ハードに対して設定中は操作できない
            double fq = util.ToDouble(comboBox_freq.Text);
            double step = util.ToDouble(comboBox_freqstep.Text);
            // For example, a frequency of 7.1 with step 0.01 becomes 7.09.
            fq -= step;

            comboBox_freq.Text = util.Double2String(fq);
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// 周波数「＋」ボタンの反応
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void button_freqplus_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_freqminus_Click");

            // Same as the minus button, with the step added instead.
            if (setting) return;          // ハードに対して設定中は操作できない
            double fq = util.ToDouble(comboBox_freq.Text);
            double step = util.ToDouble(comboBox_freqstep.Text);
            fq += step;

            comboBox_freq.Text = util.Double2String(fq);
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        ///	FIR変更ボタンの反応。
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void button_fir_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_fir_Click: ");
            // The dialog starts in the process's current directory and defaults to .txt files.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Directory.GetCurrentDirectory();

            ofd.Filter = "TXT ファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
            ofd.FilterIndex = 1;
            ofd.Title = "FIR フィルター係数ファイルを選択してください";

            if (ofd.ShowDialog() != DialogResult.OK)
            {
                mainf.debugprint("No file selected");
                return;
            }
            mainf.debugprint(ofd.FileName);
            // The whole file is read before the hardware handshake, so the AGC thread is parked
            // only for the write itself.
            string[] stext = File.ReadAllLines(ofd.FileName);
            // Same park-and-wait handshake as Setting, giving up after about one second.
            if (measuring)
            {
                mainf.debugprint("\nDemodForm.Setting: measuring");
                agcsuspend = true;  // agc suspend
                int i = 100;
                while ((!agcsuspended) && (i-- != 0)) Thread.Sleep(10);
                if (i < 0)
                {
                    agcsuspend = false;
                    return;
                }
            }
            if (Obvevik.Open())	        // ハード制御用オブジェクトを開く
            {
                // Fixed 1024-byte image holding 256 coefficients of 4 bytes. The whole buffer is
                // always written, so entries after the last parsed line are zero.
                byte[] bufFir = new byte[1024];
                int j = 0;
                for (int i = 0; i < stext.Length; i++)
                {
                    if (stext[i].Length == 0) continue;
                    try
                    {
                        // 整数への変換
                        double d = Convert.ToDouble(stext[i]);
                        // Scale 131072 = 2^17 with +0.5 rounding, stored little-endian. For
                        // example, 0.5 gives 65536, bytes 00 00 01 00. The cast truncates toward
                        // zero, so negative values end up rounded upward; the shifts keep the
                        // two's-complement sign bytes.
                        int work = (int)(d * 131072 + 0.5);
                        for (int k = 0; k < 4; k++)
                        {
                            bufFir[j * 4 + k] = (byte)(work & 0xff);
                            work >>= 8;
                        }

                        j++;
                    }
                    catch
                    {
                    }
                }

                // フィルター係数設定
                Obvevik.FirWrite(0, bufFir.Length, bufFir);

                Obvevik.Close();
                // Only releases the thread; measuring stays true, so AGC continues.
                if (measuring) agcsuspend = false;   // AGC resume
            }
            else if (measuring) agcsuspend = false;   // AGC resume
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// ///////////////////////////////////////////////////////////////////////////////
        /// <summary>
        ///	IIR 0変更ボタンの反応。
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void button_iir0_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_iir0_Click: ");
            // Block 0 spans bytes 0-511, which is 16 groups of 32 bytes.
            load_iircoe(0, 511);
        }
        /////////////////////////////////////////////////////////////////////////////////
        /// ///////////////////////////////////////////////////////////////////////////////
        /// <summary>
        ///	IIR 1変更ボタンの反応。
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void button_iir1_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_iir1_Click: ");
            // Block 1 spans bytes 512-1023.
            load_iircoe(512, 1023);
        }

        private void button_iir2_Click(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.button_iir2_Click: ");
            // Blocks 2 and 3 together span bytes 1024-2047, which is 32 groups.
            load_iircoe(1024, 2047);
        }

        /// <summary>
        /// Loads a text file of one number per line into IIR memory starting at offset, six numbers
        /// per group. Each group is packed into eight 4-byte little-endian words (32 bytes) and
        /// written as soon as it is complete. Writing stops once offset passes limit, so a 512-byte
        /// block takes 16 groups. It uses the same AGC park handshake as button_fir_Click.
        /// </summary>
        private void load_iircoe(int offset, int limit)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Directory.GetCurrentDirectory();

            ofd.Filter = "TXT ファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
            ofd.FilterIndex = 1;
            ofd.Title = "IIR フィルター係数ファイルを選択してください";

            if (ofd.ShowDialog() != DialogResult.OK)
            {
                mainf.debugprint("No file selected");
                return;
            }
            mainf.debugprint(ofd.FileName);
            string[] stext = File.ReadAllLines(ofd.FileName);
            if (measuring)
            {
                mainf.debugprint("\nDemodForm.Setting: measuring");
                agcsuspend = true;  // agc suspend
                int i = 100;
                while ((!agcsuspended) && (i-- != 0)) Thread.Sleep(10);
                if (i < 0)
                {
                    agcsuspend = false;
                    return;
                }
            }
            if (Obvevik.Open())	        // ハード制御用オブジェクトを開く
            {
                // dbuf has eight slots because each group is expanded to eight words; only six are
                // read from the file.
                double[] dbuf = new double[8];
                int nstage = 0;
                byte[] bufIir = new byte[32];
                int j = 0;
                for (int i = 0; i < stext.Length; i++)
                {
                    // Blank and unparseable lines are skipped; j is not reset, so they do not
                    // break a group.
                    if (stext[i].Length == 0) continue;
                    try
                    {
                        Double work = Convert.ToDouble(stext[i]);
                        dbuf[j++] = work;
                        // After every fifteen normal groups, the sixteenth is handled differently;
                        // nstage counts normal groups and restarts at 0 after that one.
                        if (j == 6)
                        {
                            int k;
                            if (nstage == 15)
                            {
                                // Sixteenth group: only the first value is kept, scaled by 256 and
                                // truncated, and the other seven words are zero. In block 0 this
                                // group lands at 480, the word Setting and Agc use for the gain;
                                // for example, 1.0 becomes 256.
                                for (k = 1; k < 8; k++) dbuf[k] = 0;
                                for (k = 0; k < 8; k++)
                                {
                                    int w = (int)(dbuf[k] * 256);
                                    for (int m = 0; m < 4; m++)
                                    {
                                        bufIir[k * 4 + m] = (byte)(w & 0xff);
                                        w >>= 8;
                                    }
                                }
                                nstage = 0;

                            }
                            else
                            {
                                // Normal group: the first three values are divided by the fourth,
                                // the fifth and sixth are divided by it and negated, and the
                                // fourth and last two words become zero. A fourth value of zero
                                // makes these quotients infinite or NaN before the integer cast.
                                for (k = 0; k < 3; k++) dbuf[k] = dbuf[k] / dbuf[3];
                                for (k = 4; k < 6; k++) dbuf[k] = -dbuf[k] / dbuf[3];
                                for (k = 6; k < 8; k++) dbuf[k] = 0;
                                dbuf[3] = 0;

                                for (k = 0; k < 8; k++)
                                {
                                    // Scale 131071/4 ≈ 32767.75, truncated toward zero. For
                                    // example, a normalised 0.5 becomes 16383, bytes FF 3F 00 00.
                                    int w = (int)(dbuf[k] * 131071d / 4);
                                    for (int m = 0; m < 4; m++)
                                    {
                                        bufIir[k * 4 + m] = (byte)(w & 0xff);
                                        w >>= 8;
                                    }
                                }
                                nstage++;
                            }
                            // Each completed group is written at once; a trailing partial group in
                            // the file is never written.
                            Obvevik.IirWrite(offset, bufIir.Length, bufIir);
                            j = 0;
                            offset += bufIir.Length;
                            // For block 0, the sixteenth write moves offset from 480 to 512, which
                            // exceeds 511, so the loop ends.
                            if (offset > limit) break;   // 2048より先に設定するとサウンドカードの雑音が大きくなる。
                        }
                    }
                    catch
                    {
                    }
                }
                Obvevik.Close();
                if (measuring) agcsuspend = false;   // AGC resume
            }
            else if (measuring) agcsuspend = false;   // AGC resume
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// 周波数自動調整を行うチェックボックスの変更。
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void checkBox_autofreqadj_CheckedChanged(object sender, EventArgs e)
        {
            // Turning auto on interpolates from the current frequency; turning it off reapplies
            // the presets of the selected preamp-frequency entry. Either path ends in Setting.
            if (checkBox_autofreqadj.Checked)
            {
                freq_Changed();
            }
            else
            {
                prefreq();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        //	プリアンプ周波数のコンボボックスの変更。受信周波数の帯域を変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void comboBox_prefreq_SelectedIndexChanged(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.comboBox_prefreq_SelectedIndexChanged");
            // Ignored while setting is raised, for example during construction.
            if (setting) return;
            prefreq();
        }

        /// <summary>
        /// Copies the preset band and tunes for the selected list entry into the boxes unless auto
        /// tuning is on, then pushes everything to the hardware with Setting.
        /// </summary>
        private void prefreq()
        {
            // The selected index is used directly as the table index, so the list and the tables
            // must stay aligned.
            int i = comboBox_prefreq.SelectedIndex;

            if (!checkBox_autofreqadj.Checked)
            {
                comboBox_band.Text = bandtable[i].ToString();
                comboBox_tune1.Text = tune1table[i].ToString();
                comboBox_tune2.Text = tune2table[i].ToString();
                comboBox_tune3.Text = tune3table[i].ToString();
            }

            if (!initializing) Setting();
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        //	プリアンプTune1のコンボボックスの変更。プリアンプのTune1を変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void comboBox_tune1_Changed(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.comboBox_tune1_Changed");
            // Returns while setting is raised, so programmatic rewrites do not touch the table.
            if (setting) return;
            int i = comboBox_prefreq.SelectedIndex;

            // In manual mode the edit is stored as the preset for the selected preamp-frequency
            // entry. In auto mode the table is left alone, because the box then holds an
            // interpolated value.
            if (!checkBox_autofreqadj.Checked)
            {
                tune1table[i] = util.ToInt32(comboBox_tune1.Text);
            }

            if (!initializing) Setting();
        }


        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        //	プリアンプTune2のコンボボックスの変更。プリアンプのTune2を変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void comboBox_tune2_Changed(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.comboBox_tune2_Changed");
            // Same guard and table write-back as comboBox_tune1_Changed, for Tune2.
            if (setting) return;
            int i = comboBox_prefreq.SelectedIndex;

            if (!checkBox_autofreqadj.Checked)
            {
                tune2table[i] = util.ToInt32(comboBox_tune2.Text);
            }
            if (!initializing) Setting();
        }


        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// 	プリアンプTune3のコンボボックスの変更。プリアンプのTune3を変更
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        private void comboBox_tune3_Changed(object sender, EventArgs e)
        {
            mainf.debugprint("\nDemodForm.comboBox_tune3_Changed");
            // Same guard and table write-back as comboBox_tune1_Changed, for Tune3.
            if (setting) return;
            int i = comboBox_prefreq.SelectedIndex;

            if (!checkBox_autofreqadj.Checked)
            {
                tune3table[i] = util.ToInt32(comboBox_tune3.Text);
            }
            if (!initializing) Setting();
        }



        //////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// AGC 制御用のスレッド
        /// </summary>
        //////////////////////////////////////////////////////////////////////////////
        void Agc()
        {
            int j;
            // Shared read and write buffer; only its first 3 or 4 bytes are used.
            byte[] buf = new byte[2048];
            // Pause between passes, in milliseconds.
            long waittime = 100;

            // If Open fails, the thread exits at once with measuring still false, so the next
            // Setting in AGC mode starts a new thread.
            if (Obvevik.Open())	        // ハード制御用オブジェクトを開く
            {
                // 処理中は 復調器 は触れない。
                // 「処理中」なら AGC スレッドは起動しないけど

                try
                {
                    // Set here rather than by the starter, so the UI treats AGC as running only
                    // once the thread owns the hardware.
                    measuring = true;   // AGCスレッドのループフラグ
                    agcsuspended = false;   // 中止完了フラグ

                    // Loop state: peak is the smoothed level, adgain is a coarse step of 6 dB each
                    // (per the gain1 label), agcgain is the fine gain word where 256 is unity, and
                    // agcdelay is a hold count.
                    int peak = 0;
                    int adgain = 0;
                    int agcgain = 256;
                    int agcdelay = 0;

                    // IIR係数は setting() で設定
                    // 平滑時間設定
                    // AGCレベルとシフト量
                    for (j = 0; j < 4; j++) buf[j] = 0;
                    // Clears the 3-byte level at 3036 before the first read; it is cleared again
                    // after each pass.
                    Obvevik.IirWrite(3036, 3, buf);

                    while (measuring)
                    {
                        // A fresh WorkAgc for each pass, so an update still queued for the UI
                        // thread is never overwritten by the next pass.
                        WorkAgc wa = new WorkAgc();
                        wa.form = this;

                        // AD変換出力取り込み

                        int work = Obvevik.IirRead(3036, 3, buf);

                        int tmplevel = 0;
                        for (int kx = 2; kx >= 0; kx--)
                        {
                            // Assembles the 3 bytes little-endian (buf[0] lowest), then treats bit
                            // 17 as the sign: values from 131072 = 2^17 up lose 262144 = 2^18, so
                            // 262143 becomes -1.
                            tmplevel = (tmplevel << 8) + buf[kx];
                        }

                        if (tmplevel >= 131072)    // 十進数の128x1024
                        {
                            tmplevel -= 262144;
                        }
                        if (tmplevel == 0) tmplevel = 1;  // ゼロ対策

                        // 応答時間
                        // attack
                        if (peak < tmplevel)
                        {
                            // Rising levels move three quarters of the way at once: peak 1000 and
                            // level 5000 give 4000.
                            peak = (peak + tmplevel * 3) / 4;		// attack 平滑
                        }
                        // release
                        else
                        {
                            // Falling levels move a tenth of the way: peak 4000 and level 1000
                            // give 3700.
                            peak = (peak * 9 + tmplevel) / 10;    // release 平滑
                        }
                        if (peak < 1) peak = 1;  // ゼロ対策 (対数と割り算のため)

                        // AGC
                        if ((peak > 20000) || (peak < 2500))            // レベル大
                        {
                            // Outside 2500-20000 the level is pulled back toward 10000. shift ≈
                            // log2(peak/10000), rounded by +0.5 and truncation toward zero, and
                            // capped at adgain. For example, peak 1000 gives -2.82 → -2, so adgain
                            // rises by 2, peak becomes 4000 and agcgain 2560000/4000 = 640. Peak
                            // 40000 with adgain 0 gives shift 0 and agcgain 64.
                            int shift = (int)(Math.Log10((double)peak / 10000) / 0.301 + 0.5);
                            if (shift > adgain) shift = adgain;
                            adgain -= shift;

                            peak = (int)(peak / Math.Pow(2d, shift));	// レベル調整
                            agcgain = (int)(2560000d / peak);	// AGCゲイン
                        }
                        else if (agcdelay != 0)	    // 高速応答
                        {
                            agcdelay--;
                        }
                        else
                        {
                            // Inside the band the fine gain follows 2560000/peak, so peak 10000
                            // gives 256 (0 dB). The 128-1024 test corresponds to the 20000 and
                            // 2500 band edges.
                            int newgain = (int)(2560000d / peak);	// AGCゲイン
                            if ((newgain > 128) && (newgain < 1024))
                            {
                                agcgain = newgain;
                                agcdelay = 0;
                            }
                        }

                        // Park on request: reset the loop state to its start values, close the
                        // hardware so the UI thread can open it, acknowledge, and poll every 100
                        // ms until released. The hardware is reopened at once; if measuring was
                        // cleared meanwhile, the loop ends and the finally block closes it again.
                        if (agcsuspend)
                        {
                            adgain = 0;
                            agcgain = 256;
                            agcdelay = 0;

                            peak = 1;
                            Obvevik.Close();

                            agcsuspended = true;   // AGC 中止完了
                            while (agcsuspend) Thread.Sleep(100);
                            agcsuspended = false;   // AGC resume

                            Obvevik.Open();
                            if (!measuring)
                            {
                                // 止めたときはここでループ終了
                                break;      // while ループ終了
                            }
                        }
                        else
                        {
                            Thread.Sleep((int)waittime);
                        }

                        // The AGC branch can raise adgain without a cap, so it is limited to 0-15
                        // before going into the 4-bit field of the control word.
                        if (adgain < 0) adgain = 0;
                        if (adgain > 15)
                        {
                            adgain = 15;
                        }


                        // Same control-word layout as Setting's fixed-gain path, with adgain in
                        // place of gain-1.
                        switch (mod)
                        {
                            case 0:               // CW/DATA
                                Obvevik.pcm1754_Write((adgain << 4) + 0x0202); break;
                            case 1:               // AM
                                Obvevik.pcm1754_Write(adgain << 4); break;
                            case 2:               // SSB-L
                                Obvevik.pcm1754_Write((adgain << 4) + 0x0101); break;
                            case 3:               // SSB-U
                                Obvevik.pcm1754_Write((adgain << 4) + 0x0303); break;
                        }
                        // The fine gain goes to IIR word 480, the same word Setting fills with 256
                        // in fixed-gain mode.
                        work = agcgain;
                        for (int k = 0; k < 4; k++)
                        {
                            buf[k] = (byte)work;
                            work >>= 8;
                        }
                        Obvevik.IirWrite(480, 4, buf);

                        // IIR2 のレベル clear
                        for (j = 0; j < 4; j++) buf[j] = 0;
                        Obvevik.IirWrite(3036, 3, buf);

                        // オーバー処理したときの表示
                        work = Obvevik.Fpga.Read(Obvevik.Fpga.adcif, 2) >> 12;
                        // A value of 7 shows OVER; otherwise each step below 7 is -6 dB, so 5
                        // gives -12.0 dB.
                        if (work == 7)
                        {
                            wa.stradlevel = "OVER";
                        }
                        else
                        {
                            wa.stradlevel = ((7 - work) * (-6)).ToString("0.0") + " dB";
                        }

                        // Signal estimate = 78 dB minus both gains. For example, adgain 2 and
                        // agcgain 640 give 78 - 12 - 7.96 = 58.0 dB.
                        wa.strsignal = (78 - (adgain * 6) - (20 * Math.Log10((double)agcgain / 256))).ToString("0.0") + " dB";
                        wa.strtmpleveliir = tmplevel.ToString();
                        wa.strleveliir = peak.ToString();
                        wa.strgain1 = (adgain * 6).ToString() + " dB";
                        wa.strgain2 = (20.0 * Math.Log10((double)agcgain / 256)).ToString("0.0") + " dB";

                        // BeginInvoke queues the label update on the UI thread without waiting, so
                        // the loop does not block on the UI.
                        BeginInvoke(new DelegateType(wa.WorkInvokeAgc));
                    }

                }
                catch (Exception e)
                {
                    mainf.debugprint("\nDemodForm.Agc: e=" + e.Message);
                }
                finally
                {
                    // Runs on every exit, including after an exception: it closes the hardware and
                    // clears measuring and agcsuspended, so Setting sees no running AGC and can
                    // start a new thread.
                    Obvevik.Close();
                    measuring = false;
                    agcsuspended = false;
                }
            }
        }
        // ウインドウ終了時の処理
        private void DemodForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Clears the loop flag and then aborts the thread rather than waiting for it to finish
            // its pass.
            if (measuring)
            {
                measuring = false;      // AGC終了
                TAgc.Abort();
            }
        }

        private void DemodForm_Deactivate(object sender, EventArgs e)
        {
            // Only requests the park, without waiting; the thread closes the hardware at the end
            // of its current pass.
            if (measuring)
            {
                agcsuspend = true;   // AGC suspend
            }

        }

        private void DemodForm_Activated(object sender, EventArgs e)
        {
            // Reapplies all settings on activation. With the thread parked by Deactivate,
            // Setting's handshake sees the acknowledgement and, in AGC mode, clears agcsuspend to
            // resume it.
            Setting();
        }

        private void DemodForm_Click(object sender, EventArgs e)
        {
            this.Focus();
        }

        /// <summary>
        /// Designer layout. Event wiring to keep in mind: frequency TextChanged goes to
        /// comboBox_freq_Changed, and mode, step, gain and preamp SelectedIndexChanged plus band
        /// SelectedValueChanged go to SettingChanged. Tune boxes use TextChanged, so typed digits
        /// trigger hardware updates. The IIR 1 and IIR 2,3 buttons are created hidden, and
        /// Activated, Deactivate and FormClosing drive the AGC handshake.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBox_freq = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.comboBox_mod = new System.Windows.Forms.ComboBox();
            this.button_freqminus = new System.Windows.Forms.Button();
            this.button_freqplus = new System.Windows.Forms.Button();
            this.comboBox_freqstep = new System.Windows.Forms.ComboBox();
            this.comboBox_gain = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label_level = new System.Windows.Forms.Label();
            this.label_gain1 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.comboBox_band = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.comboBox_tune1 = new System.Windows.Forms.ComboBox();
            this.comboBox_tune2 = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.comboBox_preamp = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.comboBox_tune3 = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.comboBox_prefreq = new System.Windows.Forms.ComboBox();
            this.checkBox_autofreqadj = new System.Windows.Forms.CheckBox();
            this.button_fir = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.comboBox_tune4 = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.button_iir2 = new System.Windows.Forms.Button();
            this.button_iir0 = new System.Windows.Forms.Button();
            this.button_iir1 = new System.Windows.Forms.Button();
            this.label_leveliir = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label_gain2 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label_signal = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label_adlevel = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBox_freq
            // 
            this.comboBox_freq.Font = new System.Drawing.Font("MS UI Gothic", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBox_freq.FormattingEnabled = true;
            this.comboBox_freq.Location = new System.Drawing.Point(60, 16);
            this.comboBox_freq.MaxDropDownItems = 30;
            this.comboBox_freq.Name = "comboBox_freq";
            this.comboBox_freq.Size = new System.Drawing.Size(157, 27);
            this.comboBox_freq.TabIndex = 0;
            this.comboBox_freq.TextChanged += new System.EventHandler(this.comboBox_freq_Changed);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "周波数";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(262, 32);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(29, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "復調";
            // 
            // comboBox_mod
            // 
            this.comboBox_mod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_mod.FormattingEnabled = true;
            this.comboBox_mod.Location = new System.Drawing.Point(296, 29);
            this.comboBox_mod.Name = "comboBox_mod";
            this.comboBox_mod.Size = new System.Drawing.Size(76, 20);
            this.comboBox_mod.TabIndex = 0;
            this.comboBox_mod.SelectedIndexChanged += new System.EventHandler(this.SettingChanged);
            // 
            // button_freqminus
            // 
            this.button_freqminus.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_freqminus.Location = new System.Drawing.Point(76, 59);
            this.button_freqminus.Name = "button_freqminus";
            this.button_freqminus.Size = new System.Drawing.Size(21, 21);
            this.button_freqminus.TabIndex = 2;
            this.button_freqminus.Text = "-";
            this.button_freqminus.UseVisualStyleBackColor = false;
            this.button_freqminus.Click += new System.EventHandler(this.button_freqminus_Click);
            // 
            // button_freqplus
            // 
            this.button_freqplus.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_freqplus.Location = new System.Drawing.Point(105, 59);
            this.button_freqplus.Name = "button_freqplus";
            this.button_freqplus.Size = new System.Drawing.Size(21, 21);
            this.button_freqplus.TabIndex = 2;
            this.button_freqplus.Text = "+";
            this.button_freqplus.UseVisualStyleBackColor = false;
            this.button_freqplus.Click += new System.EventHandler(this.button_freqplus_Click);
            // 
            // comboBox_freqstep
            // 
            this.comboBox_freqstep.FormattingEnabled = true;
            this.comboBox_freqstep.Location = new System.Drawing.Point(141, 61);
            this.comboBox_freqstep.MaxDropDownItems = 30;
            this.comboBox_freqstep.Name = "comboBox_freqstep";
            this.comboBox_freqstep.Size = new System.Drawing.Size(76, 20);
            this.comboBox_freqstep.TabIndex = 0;
            this.comboBox_freqstep.SelectedIndexChanged += new System.EventHandler(this.SettingChanged);
            // 
            // comboBox_gain
            // 
            this.comboBox_gain.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_gain.FormattingEnabled = true;
            this.comboBox_gain.Location = new System.Drawing.Point(296, 61);
            this.comboBox_gain.MaxDropDownItems = 20;
            this.comboBox_gain.Name = "comboBox_gain";
            this.comboBox_gain.Size = new System.Drawing.Size(76, 20);
            this.comboBox_gain.TabIndex = 0;
            this.comboBox_gain.SelectedIndexChanged += new System.EventHandler(this.SettingChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(262, 64);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(28, 12);
            this.label4.TabIndex = 1;
            this.label4.Text = "Gain";
            // 
            // label_level
            // 
            this.label_level.AutoSize = true;
            this.label_level.Location = new System.Drawing.Point(478, 45);
            this.label_level.Name = "label_level";
            this.label_level.Size = new System.Drawing.Size(11, 12);
            this.label_level.TabIndex = 1;
            this.label_level.Text = "0";
            // 
            // label_gain1
            // 
            this.label_gain1.AutoSize = true;
            this.label_gain1.Location = new System.Drawing.Point(478, 80);
            this.label_gain1.Name = "label_gain1";
            this.label_gain1.Size = new System.Drawing.Size(29, 12);
            this.label_gain1.TabIndex = 1;
            this.label_gain1.Text = "0 dB";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(404, 45);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(68, 12);
            this.label5.TabIndex = 1;
            this.label5.Text = "瞬時レベル =";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(430, 80);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(42, 12);
            this.label6.TabIndex = 1;
            this.label6.Text = "gain1 =";
            // 
            // comboBox_band
            // 
            this.comboBox_band.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_band.FormattingEnabled = true;
            this.comboBox_band.Items.AddRange(new object[] {
            "7",
            "6",
            "5",
            "4",
            "3",
            "2",
            "1",
            "0",
            ""});
            this.comboBox_band.Location = new System.Drawing.Point(99, 107);
            this.comboBox_band.MaxDropDownItems = 20;
            this.comboBox_band.Name = "comboBox_band";
            this.comboBox_band.Size = new System.Drawing.Size(76, 20);
            this.comboBox_band.TabIndex = 0;
            this.comboBox_band.SelectedValueChanged += new System.EventHandler(this.SettingChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(62, 110);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(31, 12);
            this.label7.TabIndex = 1;
            this.label7.Text = "Band";
            // 
            // comboBox_tune1
            // 
            this.comboBox_tune1.FormattingEnabled = true;
            this.comboBox_tune1.Items.AddRange(new object[] {
            "255",
            "250",
            "240",
            "230",
            "220",
            "210",
            "200",
            "190",
            "180",
            "170",
            "160",
            "150",
            "140",
            "130",
            "120",
            "110",
            "100",
            "90",
            "80",
            "70",
            "60",
            "50",
            "40",
            "30",
            "20",
            "10",
            "0"});
            this.comboBox_tune1.Location = new System.Drawing.Point(99, 144);
            this.comboBox_tune1.MaxDropDownItems = 30;
            this.comboBox_tune1.Name = "comboBox_tune1";
            this.comboBox_tune1.Size = new System.Drawing.Size(76, 20);
            this.comboBox_tune1.TabIndex = 0;
            this.comboBox_tune1.TextChanged += new System.EventHandler(this.comboBox_tune1_Changed);
            // 
            // comboBox_tune2
            // 
            this.comboBox_tune2.FormattingEnabled = true;
            this.comboBox_tune2.Items.AddRange(new object[] {
            "255",
            "250",
            "240",
            "230",
            "220",
            "210",
            "200",
            "190",
            "180",
            "170",
            "160",
            "150",
            "140",
            "130",
            "120",
            "110",
            "100",
            "90",
            "80",
            "70",
            "60",
            "50",
            "40",
            "30",
            "20",
            "10",
            "0"});
            this.comboBox_tune2.Location = new System.Drawing.Point(223, 144);
            this.comboBox_tune2.MaxDropDownItems = 30;
            this.comboBox_tune2.Name = "comboBox_tune2";
            this.comboBox_tune2.Size = new System.Drawing.Size(76, 20);
            this.comboBox_tune2.TabIndex = 0;
            this.comboBox_tune2.TextChanged += new System.EventHandler(this.comboBox_tune2_Changed);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(57, 147);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(36, 12);
            this.label9.TabIndex = 1;
            this.label9.Text = "Tune1";
            // 
            // comboBox_preamp
            // 
            this.comboBox_preamp.FormattingEnabled = true;
            this.comboBox_preamp.Items.AddRange(new object[] {
            "255",
            "250",
            "240",
            "230",
            "220",
            "210",
            "200",
            "190",
            "180",
            "170",
            "160",
            "150",
            "140",
            "130",
            "120",
            "110",
            "100",
            "90",
            "80",
            "70",
            "60",
            "50",
            "40",
            "30",
            "20",
            "10",
            "0"});
            this.comboBox_preamp.Location = new System.Drawing.Point(99, 67);
            this.comboBox_preamp.MaxDropDownItems = 30;
            this.comboBox_preamp.Name = "comboBox_preamp";
            this.comboBox_preamp.Size = new System.Drawing.Size(76, 20);
            this.comboBox_preamp.TabIndex = 0;
            this.comboBox_preamp.SelectedIndexChanged += new System.EventHandler(this.SettingChanged);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(23, 70);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(70, 12);
            this.label11.TabIndex = 1;
            this.label11.Text = "Preamp Gain";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(181, 147);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(36, 12);
            this.label8.TabIndex = 1;
            this.label8.Text = "Tune2";
            // 
            // comboBox_tune3
            // 
            this.comboBox_tune3.FormattingEnabled = true;
            this.comboBox_tune3.Items.AddRange(new object[] {
            "255",
            "250",
            "240",
            "230",
            "220",
            "210",
            "200",
            "190",
            "180",
            "170",
            "160",
            "150",
            "140",
            "130",
            "120",
            "110",
            "100",
            "90",
            "80",
            "70",
            "60",
            "50",
            "40",
            "30",
            "20",
            "10",
            "0"});
            this.comboBox_tune3.Location = new System.Drawing.Point(354, 144);
            this.comboBox_tune3.MaxDropDownItems = 30;
            this.comboBox_tune3.Name = "comboBox_tune3";
            this.comboBox_tune3.Size = new System.Drawing.Size(76, 20);
            this.comboBox_tune3.TabIndex = 0;
            this.comboBox_tune3.TextChanged += new System.EventHandler(this.comboBox_tune3_Changed);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(312, 147);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(36, 12);
            this.label12.TabIndex = 1;
            this.label12.Text = "Tune3";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(238, 27);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(78, 12);
            this.label13.TabIndex = 1;
            this.label13.Text = "preamp周波数";
            // 
            // comboBox_prefreq
            // 
            this.comboBox_prefreq.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_prefreq.FormattingEnabled = true;
            this.comboBox_prefreq.Location = new System.Drawing.Point(322, 24);
            this.comboBox_prefreq.MaxDropDownItems = 30;
            this.comboBox_prefreq.Name = "comboBox_prefreq";
            this.comboBox_prefreq.Size = new System.Drawing.Size(121, 20);
            this.comboBox_prefreq.TabIndex = 0;
            this.comboBox_prefreq.SelectedIndexChanged += new System.EventHandler(this.comboBox_prefreq_SelectedIndexChanged);
            // 
            // checkBox_autofreqadj
            // 
            this.checkBox_autofreqadj.AutoSize = true;
            this.checkBox_autofreqadj.Location = new System.Drawing.Point(25, 26);
            this.checkBox_autofreqadj.Name = "checkBox_autofreqadj";
            this.checkBox_autofreqadj.Size = new System.Drawing.Size(186, 16);
            this.checkBox_autofreqadj.TabIndex = 3;
            this.checkBox_autofreqadj.Text = "受信周波数連動Tuning ＆ AGC";
            this.checkBox_autofreqadj.UseVisualStyleBackColor = true;
            this.checkBox_autofreqadj.CheckedChanged += new System.EventHandler(this.checkBox_autofreqadj_CheckedChanged);
            // 
            // button_fir
            // 
            this.button_fir.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_fir.Location = new System.Drawing.Point(129, 106);
            this.button_fir.Name = "button_fir";
            this.button_fir.Size = new System.Drawing.Size(116, 23);
            this.button_fir.TabIndex = 4;
            this.button_fir.Text = "FIR 変更";
            this.button_fir.UseVisualStyleBackColor = false;
            this.button_fir.Click += new System.EventHandler(this.button_fir_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.comboBox_preamp);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.comboBox_prefreq);
            this.groupBox1.Controls.Add(this.checkBox_autofreqadj);
            this.groupBox1.Controls.Add(this.comboBox_band);
            this.groupBox1.Controls.Add(this.comboBox_tune1);
            this.groupBox1.Controls.Add(this.comboBox_tune2);
            this.groupBox1.Controls.Add(this.comboBox_tune4);
            this.groupBox1.Controls.Add(this.comboBox_tune3);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Location = new System.Drawing.Point(12, 146);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(578, 185);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "PRE-1 設定";
            // 
            // comboBox_tune4
            // 
            this.comboBox_tune4.FormattingEnabled = true;
            this.comboBox_tune4.Items.AddRange(new object[] {
            "255",
            "250",
            "240",
            "230",
            "220",
            "210",
            "200",
            "190",
            "180",
            "170",
            "160",
            "150",
            "140",
            "130",
            "120",
            "110",
            "100",
            "90",
            "80",
            "70",
            "60",
            "50",
            "40",
            "30",
            "20",
            "10",
            "0"});
            this.comboBox_tune4.Location = new System.Drawing.Point(484, 144);
            this.comboBox_tune4.MaxDropDownItems = 30;
            this.comboBox_tune4.Name = "comboBox_tune4";
            this.comboBox_tune4.Size = new System.Drawing.Size(76, 20);
            this.comboBox_tune4.TabIndex = 0;
            this.comboBox_tune4.TextChanged += new System.EventHandler(this.comboBox_tune3_Changed);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(442, 147);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(36, 12);
            this.label10.TabIndex = 1;
            this.label10.Text = "Tune4";
            // 
            // button_iir2
            // 
            this.button_iir2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_iir2.Location = new System.Drawing.Point(366, 123);
            this.button_iir2.Name = "button_iir2";
            this.button_iir2.Size = new System.Drawing.Size(116, 23);
            this.button_iir2.TabIndex = 4;
            this.button_iir2.Text = "IIR 2,3(SSB)変更";
            this.button_iir2.UseVisualStyleBackColor = false;
            this.button_iir2.Visible = false;
            this.button_iir2.Click += new System.EventHandler(this.button_iir2_Click);
            // 
            // button_iir0
            // 
            this.button_iir0.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_iir0.Location = new System.Drawing.Point(256, 106);
            this.button_iir0.Name = "button_iir0";
            this.button_iir0.Size = new System.Drawing.Size(116, 23);
            this.button_iir0.TabIndex = 4;
            this.button_iir0.Text = "IIR 0(音質)変更";
            this.button_iir0.UseVisualStyleBackColor = false;
            this.button_iir0.Click += new System.EventHandler(this.button_iir0_Click);
            // 
            // button_iir1
            // 
            this.button_iir1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.button_iir1.Location = new System.Drawing.Point(480, 123);
            this.button_iir1.Name = "button_iir1";
            this.button_iir1.Size = new System.Drawing.Size(116, 23);
            this.button_iir1.TabIndex = 4;
            this.button_iir1.Text = "IIR 1(AGC)変更";
            this.button_iir1.UseVisualStyleBackColor = false;
            this.button_iir1.Visible = false;
            this.button_iir1.Click += new System.EventHandler(this.button_iir1_Click);
            // 
            // label_leveliir
            // 
            this.label_leveliir.AutoSize = true;
            this.label_leveliir.Location = new System.Drawing.Point(478, 61);
            this.label_leveliir.Name = "label_leveliir";
            this.label_leveliir.Size = new System.Drawing.Size(11, 12);
            this.label_leveliir.TabIndex = 1;
            this.label_leveliir.Text = "0";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(430, 94);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(42, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "gain2 =";
            // 
            // label_gain2
            // 
            this.label_gain2.AutoSize = true;
            this.label_gain2.Location = new System.Drawing.Point(478, 94);
            this.label_gain2.Name = "label_gain2";
            this.label_gain2.Size = new System.Drawing.Size(29, 12);
            this.label_gain2.TabIndex = 1;
            this.label_gain2.Text = "0 dB";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(409, 59);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(63, 12);
            this.label15.TabIndex = 1;
            this.label15.Text = "時定数後 =";
            // 
            // label_signal
            // 
            this.label_signal.AutoSize = true;
            this.label_signal.Location = new System.Drawing.Point(478, 30);
            this.label_signal.Name = "label_signal";
            this.label_signal.Size = new System.Drawing.Size(29, 12);
            this.label_signal.TabIndex = 1;
            this.label_signal.Text = "0 dB";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(404, 30);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(68, 12);
            this.label16.TabIndex = 1;
            this.label16.Text = "信号レベル =";
            // 
            // label_adlevel
            // 
            this.label_adlevel.AutoSize = true;
            this.label_adlevel.Location = new System.Drawing.Point(478, 14);
            this.label_adlevel.Name = "label_adlevel";
            this.label_adlevel.Size = new System.Drawing.Size(29, 12);
            this.label_adlevel.TabIndex = 1;
            this.label_adlevel.Text = "0 dB";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(404, 14);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(68, 12);
            this.label14.TabIndex = 1;
            this.label14.Text = "ADCレベル =";
            // 
            // DemodForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(230)))));
            this.ClientSize = new System.Drawing.Size(602, 343);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.button_iir2);
            this.Controls.Add(this.button_iir0);
            this.Controls.Add(this.button_iir1);
            this.Controls.Add(this.button_fir);
            this.Controls.Add(this.button_freqplus);
            this.Controls.Add(this.button_freqminus);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.label_adlevel);
            this.Controls.Add(this.label_signal);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label_gain2);
            this.Controls.Add(this.label_gain1);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label_leveliir);
            this.Controls.Add(this.label_level);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBox_mod);
            this.Controls.Add(this.comboBox_gain);
            this.Controls.Add(this.comboBox_freqstep);
            this.Controls.Add(this.comboBox_freq);
            this.MinimumSize = new System.Drawing.Size(610, 370);
            this.Name = "DemodForm";
            this.Text = "復調器";
            this.Deactivate += new System.EventHandler(this.DemodForm_Deactivate);
            this.Activated += new System.EventHandler(this.DemodForm_Activated);
            this.Click += new System.EventHandler(this.DemodForm_Click);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DemodForm_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /////////////////////////////////////////////////////////////////////////////////
        protected override void Dispose(bool disposing)
        {
            // Called when the form is destroyed
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        // AGC スレッドから画面表示を更新するための作業データ
        private sealed class WorkAgc
        {
            /// <summary>
            /// Strings are formatted on the AGC thread, so the UI callback only assigns label text.
            /// </summary>
            public string stradlevel;
            public string strsignal;
            public string strtmpleveliir;
            public string strleveliir;
            public string strgain1;
            public string strgain2;
            public DemodForm form;

            /// <summary>
            /// Runs on the UI thread through BeginInvoke from Agc and touches only the six display
            /// labels.
            /// </summary>
            public void WorkInvokeAgc()
            {
                form.label_adlevel.Text = stradlevel;
                form.label_signal.Text = strsignal;
                form.label_level.Text = strtmpleveliir;
                form.label_leveliir.Text = strleveliir;
                form.label_gain1.Text = strgain1;
                form.label_gain2.Text = strgain2;
            }
        }

        /// <summary>
        /// Parameterless delegate type used to hand WorkInvokeAgc to BeginInvoke.
        /// </summary>
        private delegate void DelegateType();
    }
}
