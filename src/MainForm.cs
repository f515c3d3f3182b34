/*
 * Shows the main window: a menu that opens the demodulator and DataFlash windows or runs board
 * commands through Obvevik, and a text box that collects log output. The constructor registers the
 * form with Obvevik as its log target, so hardware code writes here through debugprint. Child
 * windows are opened with this form as their owner, which is how closing the main window reaches
 * them.
 */
using System;
using System.Windows.Forms;

namespace OBVEVIK
{
    public class MainForm : Form
    {
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menu_window;
        private System.Windows.Forms.ToolStripMenuItem menu_demod;
        private System.Windows.Forms.ToolStripMenuItem menu_dataflash;
        private System.Windows.Forms.ToolStripMenuItem menu_board;
        private System.Windows.Forms.ToolStripMenuItem menu_fpgaconfig;
        private System.Windows.Forms.ToolStripMenuItem menu_at91write;
        private System.Windows.Forms.ToolStripMenuItem menu_version;
        private System.Windows.Forms.RichTextBox richTextBox_debug;

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// コンストラクター
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        public MainForm()
        {
            // The controls must exist before the form becomes Obvevik's log target, because
            // debugprint writes straight into richTextBox_debug.
            InitializeComponent();
            Obvevik.mainf = this;   // ハード制御用オブジェクトのログ出力先
        }

        /////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// ログ表示。AGC スレッドからも呼ばれるので UI スレッドへ渡す
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////////
        public void debugprint(string s)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call and returns without waiting, so the calling thread
                // is not blocked while the UI thread is busy.
                BeginInvoke(new Action<string>(debugprint), s);
                return;
            }
            richTextBox_debug.AppendText(s);
            // Scrolling to the caret after each append keeps the newest output in view.
            richTextBox_debug.ScrollToCaret();
        }

        // 復調器ウィンドウ
        private void menu_demod_Click(object sender, EventArgs e)
        {
            // Passing this form as owner puts the new window into OwnedForms, so FormClosing can
            // close it.
            new DemodForm(this).Show(this);
        }

        // DataFlash ウィンドウ
        private void menu_dataflash_Click(object sender, EventArgs e)
        {
            new DataFlashForm(this).Show(this);
        }

        // FPGA コンフィグ
        private void menu_fpgaconfig_Click(object sender, EventArgs e)
        {
            Obvevik.FPGAConfig();
        }

        // AT91SAM ファームウェア書込
        private void menu_at91write_Click(object sender, EventArgs e)
        {
            Obvevik.At91sam.WriteFlash();
        }

        // AT91SAM ファームウェアのバージョン
        private void menu_version_Click(object sender, EventArgs e)
        {
            // When Open fails nothing is printed and Close is not called; on success the board is
            // closed again right after the version is read.
            if (Obvevik.Open())
            {
                debugprint("\nAT91SAM Version: " + Obvevik.GetAt91Version());
                Obvevik.Close();
            }
        }

        // 終了時は開いているウィンドウも閉じる (復調器の AGC スレッドを止める)
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (Form f in OwnedForms) f.Close();
        }

        /// <summary>
        /// The designer builds two menus, Window and Board, above a log box that fills the rest of
        /// the form, and wires each Click handler and FormClosing here, so a renamed handler must
        /// also be renamed in this method.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.menu_window = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_demod = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_dataflash = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_board = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_fpgaconfig = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_at91write = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_version = new System.Windows.Forms.ToolStripMenuItem();
            this.richTextBox_debug = new System.Windows.Forms.RichTextBox();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_window,
            this.menu_board});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(602, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // menu_window
            // 
            this.menu_window.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_demod,
            this.menu_dataflash});
            this.menu_window.Name = "menu_window";
            this.menu_window.Size = new System.Drawing.Size(80, 20);
            this.menu_window.Text = "ウィンドウ(&W)";
            // 
            // menu_demod
            // 
            this.menu_demod.Name = "menu_demod";
            this.menu_demod.Size = new System.Drawing.Size(160, 22);
            this.menu_demod.Text = "復調器";
            this.menu_demod.Click += new System.EventHandler(this.menu_demod_Click);
            // 
            // menu_dataflash
            // 
            this.menu_dataflash.Name = "menu_dataflash";
            this.menu_dataflash.Size = new System.Drawing.Size(160, 22);
            this.menu_dataflash.Text = "DataFlash";
            this.menu_dataflash.Click += new System.EventHandler(this.menu_dataflash_Click);
            // 
            // menu_board
            // 
            this.menu_board.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_fpgaconfig,
            this.menu_at91write,
            this.menu_version});
            this.menu_board.Name = "menu_board";
            this.menu_board.Size = new System.Drawing.Size(68, 20);
            this.menu_board.Text = "ボード(&B)";
            // 
            // menu_fpgaconfig
            // 
            this.menu_fpgaconfig.Name = "menu_fpgaconfig";
            this.menu_fpgaconfig.Size = new System.Drawing.Size(220, 22);
            this.menu_fpgaconfig.Text = "FPGA コンフィグ";
            this.menu_fpgaconfig.Click += new System.EventHandler(this.menu_fpgaconfig_Click);
            // 
            // menu_at91write
            // 
            this.menu_at91write.Name = "menu_at91write";
            this.menu_at91write.Size = new System.Drawing.Size(220, 22);
            this.menu_at91write.Text = "AT91SAM ファームウェア書込";
            this.menu_at91write.Click += new System.EventHandler(this.menu_at91write_Click);
            // 
            // menu_version
            // 
            this.menu_version.Name = "menu_version";
            this.menu_version.Size = new System.Drawing.Size(220, 22);
            this.menu_version.Text = "バージョン";
            this.menu_version.Click += new System.EventHandler(this.menu_version_Click);
            // 
            // richTextBox_debug
            // 
            this.richTextBox_debug.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox_debug.Font = new System.Drawing.Font("ＭＳ ゴシック", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.richTextBox_debug.Location = new System.Drawing.Point(0, 24);
            this.richTextBox_debug.Name = "richTextBox_debug";
            this.richTextBox_debug.Size = new System.Drawing.Size(602, 319);
            this.richTextBox_debug.TabIndex = 1;
            this.richTextBox_debug.Text = "";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(602, 343);
            this.Controls.Add(this.richTextBox_debug);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Text = "CYREVIA-1 RADIO";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
