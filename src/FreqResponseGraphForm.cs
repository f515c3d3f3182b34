/*
 * Draws a frequency-response graph in a WinForms window. Waves from wavelist are plotted against a
 * linear or logarithmic frequency axis with one or more vertical scales, and movable cursors read
 * values off them. Drawing has two layers: UpdateBitmap renders the frame, grid and waves into an
 * off-screen bitmap, and PaintAll copies that bitmap to the form and draws the cursors over it, so
 * moving a cursor only needs PaintAll. ReSize must run before anything is rendered, because it
 * lays out grapharea and wavearea and creates the bitmap with its Graphics. Zoom methods change
 * fstart and fstop and redraw, while the mouse handlers pick and drag the current cursor through
 * x2freq and freq2x.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text;

namespace OBVEVIK
{
	// parameter
    public class FreqResponseGraphScale
    {
		/// <summary>
		/// Value printed beside the top grid line; each lower grid line is perdiv less.
		/// </summary>
		public double top = 0;
		public double perdiv = 10;
		public string name = "MAG";
		public string unit = "dB";
		/// <summary>
		/// 0 puts the labels in the left margin; any other value puts them right of the wave area.
		/// </summary>
		public int pos = 0;
		public bool visible = true;
		public FreqResponseGraphScale(){}
		public FreqResponseGraphScale(
			double top, double perdiv, string name, string unit, int pos)
		{
			this.top    = top;
			this.perdiv = perdiv;
			this.name   = name;
			this.unit   = unit;
			this.pos    = pos;
		}
    }

    public class FreqResponseGraphForm : System.Windows.Forms.Form
    {
		protected bool netanamode;
		protected MainForm mainf;
		public FreqResponseGraphScale GetScale(int n)
		{ 
			// Casts an ArrayList entry, so an index outside scale throws.
			return (FreqResponseGraphScale)scale[n]; 
		}
		public void SetScale(double t, double p)
		{ 
			// Only the first scale is changed; the others keep their values.
			FreqResponseGraphScale c = (FreqResponseGraphScale)scale[0];
			c.top = t;
			c.perdiv = p;
		}
		public double GetTop(int n)
		{ 
			return ((FreqResponseGraphScale)scale[n]).top; 
		}
		public double GetPerDiv(int n)
		{ 
			return ((FreqResponseGraphScale)scale[n]).perdiv; 
		}
		// ######################################################################
		// ########## variable
		// color
		public Color FRGScale      = clr.FRGScale;
		public Color FRGSubScale   = clr.FRGSubScale;
		public Color FRGScaleStrong= clr.FRGScaleStrong;
		public Color FRGName       = clr.FRGName;
		public Color FRGPictBG     = clr.FRGPictBG;
		public Color FRGGraphBG    = clr.FRGGraphBG;
		// graph
		protected int px=0, py=0, pw=500, ph=400;
		// measure
		public ArrayList wavelist   = new ArrayList();
		public string    comment    = "";
		public DateTime  dt         = DateTime.Now;
		public bool commentvisible  = false;
		public bool datetimevisible = true;
		public bool conditionvisible= false;
		/// <summary>
		/// Fade factor per sweep, raised to the sweep count in DispWave to dim older traces.
		/// </summary>
		public double persistence   = 0.5;
		// Scale
		public double fstart    = 0;		
		public double fstop     = 30000000;
		public double fstep     = 1;
		public double ffull     = Obvevik.nyqfreq;
		public ArrayList scale = new ArrayList();
		/// <summary>
		/// Number of vertical divisions; a scale spans perdiv*vdiv from its top value to the bottom
		/// edge.
		/// </summary>
		public int vdiv             = 12;
		public bool logscale        = false;
		public bool smartscale      = true;
		public bool centerspan      = false;
		// mouse
		protected int mousex=0;
		protected int mousey=0;
		public bool cursorline     = true;
		public bool cursorcross    = false;
		public bool cursorarrow    = true;
		public bool showfreq       = true;
		public bool harmonics      = false;
		public bool showlevel      = true;
		public bool showlevelnearcur = false;
		public bool deltaf         = true;
		/// <summary>
		/// Holds FreqResponseGraphCursor objects; curcursor is the one the mouse and zoom buttons
		/// act on.
		/// </summary>
		public ArrayList cursor = new ArrayList();
		/// <summary>
		/// Values of 6 and above draw an OVER mark in DispFrame, and 7 draws it in the strong
		/// colour.
		/// </summary>
		public int level           = 0;
		private bool cursordragging= false;

		private System.ComponentModel.IContainer components = null;


		// ########## constructor, destructor

		public FreqResponseGraphForm()
		{ 
			InitializeComponent();
			// Wheel up zooms in around the current cursor and wheel down zooms out.
			this.MouseWheel += new MouseEventHandler(MouseWheelHandler);
		}
		public FreqResponseGraphForm(MainForm mf) : this()
		{
			mainf = mf;
		}
		protected void MouseWheelHandler(object sender, MouseEventArgs e)
		{
			if (e.Delta > 0) menuExpand();
			else menuShrink();
		}
		protected override void Dispose(bool disposing)
		{
			if( disposing ) if(components!=null) components.Dispose();
			base.Dispose( disposing );
		}
		public FreqResponseGraphCursor curcursor;
		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// FreqResponseGraphForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.DimGray;
			this.ClientSize = new System.Drawing.Size(602, 343);
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "FreqResponseGraphForm";
			this.Text = "FreqResponseGraphForm";
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.mouseUp);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.paint);			
			this.SizeChanged += new System.EventHandler(this.sizeChanged);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.mouseDown);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.mouseMove);
			this.ResumeLayout(false);
		}
		#endregion


		// ########## mouse

		protected void mouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Records the click position relative to the graph origin before any early return, so
			// the area tests below see this click.
			MeasureButtonFocus();
			this.Focus();
			mousex = e.X - px;
			mousey = e.Y - py;
			// Clicks with a modifier key or with a non-left button only move focus and record the
			// position.
			if (Control.ModifierKeys != Keys.None) return;
			if (e.Button != MouseButtons.Left) return;
			if (isWaveArea() || isCursorArea())
			{
				cursordragging = true;
				// The first cursor in the list that is hit becomes current, so overlapping cursors
				// resolve to the earlier one.
				foreach(FreqResponseGraphCursor crs in cursor)
				{
					if (isOnCursor(crs))
					{
						curcursor.Normal();
						curcursor = crs;
						curcursor.Highlight();
						break;
					}
				}
				try
				{
					// Even when no cursor was hit, the current cursor jumps to the clicked
					// frequency, which x2freq snaps to a data point.
					curcursor.SetFreqData(x2freq(mousex));		// vdata
					PaintAll();			// if no move data change, not graph update
				}
				catch(Exception ee){
					mainf.debugprint("\nmouseDown: e="+ee.Message);
				}
			}
		}
		public virtual void MeasureButtonFocus()
		{}
		protected void mouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Clamps x to the wave area so a drag past either edge pins the cursor to fstart or
			// fstop.
			int wox = e.X - px;
			if (wox < wavearea.Left) wox = wavearea.Left;
			if (wox > wavearea.Right) wox = wavearea.Right;
			// Repaints only when the column changes, so vertical mouse motion costs nothing.
			if(cursordragging && mousex != wox)
			{
				mousex = wox;			// mouse position and graph position conicide
				mousey = e.Y - py;
				curcursor.SetFreqData(x2freq(mousex));
				PaintAll();
			}
		}
		protected void mouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			cursordragging = false;
		}
		// Size, Redraw  -----------------------------------------------
		protected void sizeChanged(object sender, System.EventArgs e)
		{
			ReSize();
		}

		private Bitmap bitmap = new Bitmap(1,1);
		Graphics bgr ;		// to access bitmap
		private Rectangle grapharea;
		public Rectangle wavearea;
		public void ReSize()
		{
			// Example: a 600-wide client with one visible left scale gives ax=60 and
			// bx=600-60-30=510, so waves span x 60 to 570. A right scale instead keeps ax=30 and
			// leaves 60 pixels on the right for labels.
			pw = ClientSize.Width - px;
			ph = ClientSize.Height - py;
			grapharea = new Rectangle(0, 0, pw, ph);			// window
			int ax = 30;
			int ay = 30;
			int bx = pw - ax -ax;
			int by = ph - ay -ay;
			for (int i=0; i<scale.Count; i++)
			{
				if (((FreqResponseGraphScale)scale[i]).visible)
				{
					bx -= 30;
					if (((FreqResponseGraphScale)scale[i]).pos == 0) ax += 30;
				}
			}
			wavearea = new Rectangle(ax, ay, bx, by);		// area of mesurement
			if (bgr != null) bgr.Dispose();
			bitmap.Dispose();
			// One pixel larger than grapharea so lines on its right and bottom edges still land
			// inside the bitmap.
			bitmap = new Bitmap(grapharea.Width+1, grapharea.Height+1);
			bgr = Graphics.FromImage(bitmap);
			UpdateBitmap();
		}
		// call from winform
		private void paint(object Sender, PaintEventArgs e)
		{
			// Only re-blits the cached bitmap; waves are re-rendered solely by UpdateBitmap.
			PaintAll();
		}
		protected void copy2clipborad()
		{
			StringBuilder s = new StringBuilder();
			// Rows follow the first wave's points; every other wave needs at least as many points,
			// or the indexing throws.
			FreqResponseGraphWave f1 = (FreqResponseGraphWave)wavelist[0];
			for (int i=0; i<f1.wave.Count; i++)
			{
				s.Append("\n"+((FreqResponseGraphData)f1.wave[i]).freq.ToString());
				foreach(FreqResponseGraphWave f in wavelist)
				{
					s.Append("\t"+((FreqResponseGraphData)f.wave[i]).data.ToString());
				}
			}
			Clipboard.SetDataObject(s.ToString());
		}
		// ######################################################################
		// ########## Zoom button
		// full
		protected void menuFullSpan()
		{
			fstart = 0;
			fstop  = ffull;
			logscale = false;
			UpdateBitmap();
		}
		// center
		protected void menuCur2Center()
		{
			// Keeps the span and centres it on the current cursor without redrawing; fstart may
			// become negative. The new range appears on the next UpdateBitmap.
			logscale = false;
			centerspan = true;
			double f = curcursor.freq;
			double d = fstop - fstart;
			fstart = f - d/2;
			fstop  = f + d/2;
		}
		// making span by maximum and minimum of cursror
		protected void menuZoom()
		{
			// Needs at least two cursors at different frequencies; otherwise min is not below max
			// and the span is left unchanged.
			double min = 1E12;
			double max = 0;
			foreach(FreqResponseGraphCursor c in cursor)
			{
				if (c.freq < min) min = c.freq;
				if (c.freq > max) max = c.freq;
			}
			if (min < max)
			{
				fstart = min;
				fstop  = max;
				UpdateBitmap();
			}
		}
		// +
		protected void menuExpand() 
		{
			if (logscale)
			{
				// Narrows the log span from both ends; any bound that would then exclude the
				// cursor is restored. Example: 100 to 100000 with the cursor at 150 gives 200 and
				// 50000, and 200 returns to 100.
				fstart *= 2;
				fstop  /= 2;
				if (fstart > curcursor.freq) fstart /= 2;
				if (fstop  < curcursor.freq) fstop  *= 2;
			}
			else
			{
				double f = curcursor.freq;
				// Halves the span and rounds it so that d/2 is whole: span 1000 gives 500.1,
				// floored to 500, and span 1002 gives 501.1, bumped to 502. The result is never
				// under 100.
				double d = (fstop - fstart) / 2.0+0.1;
				if (Math.Floor(d/2+0.5) > Math.Floor(d/2)) d++;
				d = Math.Floor(d);
				if (d < 100) d = 100;
				fstart = f - d/2;
				fstop  = f + d/2;
			}
			UpdateBitmap();
		}
		// -
		protected void menuShrink()
		{
			if (logscale)
			{
				fstart /= 2;
				fstop  *= 2;
				// Log axis needs fstart of at least 1 and stays below the Nyquist frequency.
				if (fstart < 1) fstart = 1;
				if (fstop > Obvevik.nyqfreq) fstop = Obvevik.nyqfreq;
			}
			else
			{
				double f = curcursor.freq;
				// Doubles the span with the same rounding as menuExpand, capped at the Nyquist
				// frequency; the span stays centred on the cursor.
				double d = (fstop - fstart) * 2.0+0.1;
				if (Math.Floor(d/2+0.5) > Math.Floor(d/2)) d++;
				d = Math.Floor(d);
				if (d > Obvevik.nyqfreq) d = Obvevik.nyqfreq;
				fstart = f - d/2;
				fstop  = f + d/2;
			}
			UpdateBitmap();
		}

		protected void menuNextPeak()
		{
			// Moves the current cursor to the next detected peak above it, or leaves it in place
			// if PeakSearch finds none.
			curcursor.SetFreqData(PeakSearch(true));
			PaintAll();
		}
		protected void menuToRef()
		{
			foreach(FreqResponseGraphWave f in wavelist)
			{
				f.ToCal();
			}
			UpdateBitmap();
		}
		protected void menuClearRef()
		{
			foreach(FreqResponseGraphWave f in wavelist)
			{
				f.CalClear();
			}
			UpdateBitmap();
		}
		protected void SetOffset(FreqResponseGraphWave frw, double offset)
		{
			frw.SetOffset(offset);
			UpdateBitmap();
		}
		
		public void DispLine(double freq, double data)
		{
			UpdateBitmap();
		}

		// ######################################################################
		// ########## draw, display
		// all screen
		public void PaintAll()
		{
			// Cursors are drawn straight onto the screen over the bitmap, so they never stay in
			// the cached image.
			Graphics g = this.CreateGraphics();
			g.DrawImage(bitmap, px, py);
			DispCursor(g);
			g.Dispose();
		}
		/// <summary>
		/// Static, so the colour sequence from DifferentColor continues across every form instance.
		/// </summary>
		static int ncolor=0;
		private delegate void DelegateType();// method pointer type
		public void UpdateBitmap()
		{
			// Before the first ReSize grapharea is empty and bgr is null, so nothing is drawn.
			if (grapharea.Width>0 && grapharea.Height>0)
			{
				DispFrame();		// draw frame and scale
				DispWave();			// draw wave
				foreach(FreqResponseGraphCursor crs in cursor)
				{
					// Cursors are re-evaluated after the waves are drawn and before PaintAll shows
					// them.
					crs.SetFreqData();		// open time wave data is dirty to updated
				}
				PaintAll();		// by graphic.draw and graphic.fillrectangle
			}
		}
		private void DispFrame()
		{
			bgr.SetClip(grapharea);
			// transport color & brush from ScaleColor
			System.Drawing.Pen FRGScaleP = new System.Drawing.Pen(FRGScale);
			System.Drawing.Pen FRGScaleStrongP = new System.Drawing.Pen(FRGScaleStrong);
			System.Drawing.Brush FRGNameB= new System.Drawing.SolidBrush(FRGName);
			// fonts
			System.Drawing.Font FRGnormalfont = fnt.FRGnormal;
			System.Drawing.Font FRGsmallfont  = fnt.FRGsmall;
			System.Drawing.Font FRGmidfont    = fnt.FRGmid;
			// draw background
			using (Brush b = new SolidBrush(FRGPictBG)) bgr.FillRectangle(b, grapharea);
			using (Brush b = new SolidBrush(FRGGraphBG)) bgr.FillRectangle(b, wavearea);
			int xf;
			int yf;
			int yg1,yg2,yg3,yg4;
			int y;
			int zx;
			yg1=wavearea.Left;            yg2=wavearea.Top;
			yg3=wavearea.Right;           yg4=wavearea.Bottom;


			if (logscale)
			{
				// These adjustments write back into fstart and fstop, so switching to a log axis
				// changes the stored span.
				if (fstart <= 0) fstart = 1;	// fstart is minimum value for Log scale
				if (fstart >= fstop) fstop = fstart*2;
				double xmin = (fstart <= 0)?0:Math.Log10(fstart);
				double xmax = Math.Log10(fstop);
				// s is pixels per decade. Example: 100 to 10000 over 400 pixels gives s=200, and
				// the 300 tick sits at 0.477*200, about 95 pixels from the left.
				double s = (yg3-yg1)/(xmax-xmin);
				for(int j=(int)Math.Floor(xmin); j<(int)Math.Floor(xmax)+1; j++)
				{
					double yy = Math.Pow(10, j);
					for (int xs=1; xs<10; xs++)
					{
						double xg = xs*yy;
						if (xg>=fstart && xg<=fstop)
						{
							xf = (int)((Math.Log10(xg)-xmin)*s+yg1);
							// Each decade start gets a longer line and a full label; the 2 to 9
							// ticks get a short digit.
							if (xs==1)
							{
								bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4+5);
								bgr.DrawString(util.Double2String(yy), FRGnormalfont, FRGNameB,
									xf-6,yg4+12);
							}
							else
							{
								bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4);
								bgr.DrawString(String.Format("{0}",xs), FRGsmallfont, FRGNameB,
										xf-3,yg4+4);
							}
						}
					}
				}
			}
			else
			{									// linear scale
				double span = fstop - fstart;
				double mid  = (fstop + fstart) / 2;
				double pitch = 1;

				if (centerspan)
				{
					// Picks a 1, 2 or 5 times power-of-ten pitch with at most ten divisions.
					// Example: span 3000 reaches pitch 1000, where 3000/1000*2=6 is within 10, so
					// pitch becomes 500.
					while(true)
					{
						if (span / pitch * 5 <= 10)
						{
							pitch /= 5;
							break;
						}
						if (span / pitch * 2 <= 10)
						{
							pitch /= 2;
							break;
						}
						if (span / pitch     <= 10)
						{
							break;
						}
						pitch *= 10;
					}
					// Ticks per side of centre: span 3000 at pitch 500 gives 6/2+1=4, drawing
					// offsets plus or minus 500, 1000 and 1500 around the absolute centre
					// frequency.
					int ct = (int)(span / pitch + 0.5) / 2+1;
					for(int i=1; i<ct; i++)
					{
						xf = wavearea.Left + wavearea.Width/2 + (int)(wavearea.Width * i * pitch / span);
						bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4);
						bgr.DrawString("+"+util.Double2String(i*pitch), FRGmidfont, FRGNameB,
							xf-6,yg4+2);
						xf = wavearea.Left + wavearea.Width/2 - (int)(wavearea.Width * i * pitch / span);
						bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4);
						bgr.DrawString("-"+util.Double2String(i*pitch), FRGmidfont, FRGNameB,
							xf-6,yg4+2);
					}
					xf = wavearea.Left + wavearea.Width/2;
					bgr.DrawLine(FRGScaleStrongP,xf,yg2,xf,yg4+10);
					bgr.DrawString(util.Freq2Str(mid), FRGnormalfont, FRGNameB,
						xf-20,yg4+14);
				}
				else
				{
					if (smartscale)
					{
						while(true)
						{
							if (span / pitch * 5 <= 10)
							{
								pitch /= 5;
								break;
							}
							if (span / pitch * 2 <= 10)
							{
								pitch /= 2;
								break;
							}
							if (span / pitch     <= 10)
							{
								break;
							}
							pitch *= 10;
						}
						// First multiple of pitch above fstart: fstart 1200 with pitch 500 gives
						// 1500. An exact multiple is skipped, since fstart is labelled at the left
						// edge anyway.
						mid = (int)(fstart / pitch + 1) * pitch;
					}
					else
					{
						// Without smart scaling, ten equal divisions start at fstart itself.
						pitch = span / 10;
						mid   = fstart;
					}

					for (; mid<fstop; mid += pitch)
					{
						xf = wavearea.Left + (int)(wavearea.Width * (mid - fstart) / span);
						bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4);
						bgr.DrawString(util.Double2String_np(mid), FRGmidfont, FRGNameB,
							xf-6,yg4+2);
					}
					xf = wavearea.Left;
					bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4+10);
					bgr.DrawString(util.Double2String(fstart), FRGnormalfont, FRGNameB,
						xf-10,yg4+14);
					xf = wavearea.Right;
					bgr.DrawLine(FRGScaleP,xf,yg2,xf,yg4+10);
					bgr.DrawString(util.Double2String(fstop), FRGnormalfont, FRGNameB,
						xf-20,yg4+14);
				}					// if (centerspan) else
			}
			// data level's frame
			yg1=wavearea.Left; yg2=wavearea.Top; yg3=wavearea.Right; yg4=wavearea.Bottom;
			for(int i=0; i<vdiv+1; i++)
			{
				// Integer division spreads vdiv+1 lines from top to bottom edge.
				yf = wavearea.Top+wavearea.Height*i/vdiv;
				bgr.DrawLine(FRGScaleP,yg1,yf,yg3,yf);
			}
			// data level's number
			foreach (FreqResponseGraphScale scal in scale)
			{
				// Labels run downward from scal.top in steps of perdiv: top 0, perdiv 10 and vdiv
				// 12 give 0, -10, down to -120.
				if (scal.pos == 0) zx = grapharea.Left + 8;
				else zx = wavearea.Right + 8;
				if (scal.visible)
				{
					bgr.DrawString(scal.name, FRGnormalfont, FRGNameB,
						zx-4, wavearea.Top-24);
					double xt = scal.top;
					for(int i=0; i<vdiv+1; i++)
					{
						y = wavearea.Top+wavearea.Height*i/vdiv - 10;
						bgr.DrawString(util.Double2String_0(xt), FRGnormalfont, FRGNameB,
							zx, y);
						xt -= scal.perdiv;
					}
				}
			}
			string title = "";
			if (commentvisible)   title = title + comment + "\n";
			if (datetimevisible) title = title + dt.ToString() + "\n";
			if (conditionvisible) title += comment;					// condition of net-an
			bgr.DrawString(title, fnt.FRGcursor, FRGNameB,		// left-top comment
				wavearea.Left+10, wavearea.Top + 4);
			if (level >= 6)
			{
				// The replacement brush is the one disposed at the end of the method.
				if (level == 7) { FRGNameB.Dispose(); FRGNameB = new SolidBrush(clr.FRGStrong); }
				bgr.DrawString("OVER", FRGnormalfont, FRGNameB,
					(wavearea.Left+wavearea.Right)/2-50, wavearea.Top);
			}
			FRGScaleP.Dispose(); FRGScaleStrongP.Dispose(); FRGNameB.Dispose();
		}

		private void DispWave()			// display waves
		{
			try
			{
				bgr.SetClip(wavearea);
				// Builds a table of the frequency at each pixel column from -50 to width+50; table
				// index pos stands for column pos-50. The extra columns let lines run off both
				// edges under the clip.
				ArrayList x = new ArrayList();
				int ww = wavearea.Width;
				double xmin,xmax;
				if (logscale)
				{
					xmin = (fstart <= 0)?0:Math.Log10(fstart);
					xmax = Math.Log10(fstop);
					for(int i=-50; i<ww+1+50; i++)
					{
						x.Add(Math.Pow(10, i * (xmax - xmin) / ww + xmin));
					}
				}
				else
				{
					for (int i=-50; i<ww+1+50; i++)
					{
						x.Add(i*(fstop-fstart)/ww+fstart); 
					}
				}
				// End marker: any frequency up to 1E12 past the right edge maps to the last column
				// instead of running the search off the table.
				x.Add(1E12);
				FreqResponseGraphScale scal;
				foreach (FreqResponseGraphWave wav in wavelist)
				{
					if (!wav.visible) continue;			// wave visible? no continue
					if (wav.wave.Count == 0) continue;	// data empty check
					scal = (FreqResponseGraphScale)scale[wav.scaleno];
					Pen pp = (Pen)wav.pen.Clone();
					Color color = pp.Color;
					// Example: persistence 0.5 with a sweep count of 3 gives 0.25, a colour three
					// quarters of the way to the background.
					double para = Math.Pow(persistence, wav.GetNsweep()-1);
					pp.Color = IntermediateColor(color, FRGGraphBG, para);
					int xbefore = 0;
					int xcurrently  = 0;
					int ybefore = 0;
					int ycurrently  = 0;
					int pos = 0;
					bool firsttime = true;
					foreach(FreqResponseGraphData dat in wav.wave)
					{
						double xdat = dat.data;
						// Maps data so that scal.top lands at y 0 and top-perdiv*vdiv at the
						// bottom. Height 480, top 0, perdiv 10 and vdiv 12 put -30 at
						// 480*(1-90/120)=120.
						ycurrently   = (int)(wavearea.Height*(1.0-(scal.perdiv*vdiv - scal.top+xdat) / (scal.perdiv*vdiv)));    // convert
						if (ycurrently < 0) ycurrently = -5;
						// Resumes the column search from the previous point, so ascending
						// frequencies scan the table once; a frequency lower than before restarts
						// it at 0.
						int i = (pos == 0)?0:pos-1;
						if (dat.freq < (double)x[i]) pos = 0;
						for (; pos<ww+2+100; pos++)
						{
							if (dat.freq <= (double)x[pos])
							{
								xcurrently = pos-50;
								break;
							}
						}
						if (!firsttime)
						{
							// A leftward step marks the start of a newer sweep in the same list.
							// No segment is drawn, and the colour brightens by 1/persistence, so
							// later sweeps are drawn stronger than earlier ones.
							if (xbefore<=xcurrently)		// grad is positive
							{
								// Segments fainter than 0.05 are skipped entirely.
								if (para > 0.05)
									bgr.DrawLine(pp, xbefore+wavearea.Left-1,  ybefore+wavearea.Top,
													 xcurrently+wavearea.Left-1,ycurrently+wavearea.Top);
							}
							else							// now, X axis is turnrd.
							{					
								para = para / persistence;
								pp.Color = IntermediateColor(color, FRGGraphBG, para);
							}
						}
						xbefore = xcurrently;
						ybefore = ycurrently;
						firsttime = false;
					}
					pp.Dispose();
				}
				x.Clear();
			}
			catch(Exception e){
				mainf.debugprint("\nFreqResponseGraphForm.DispWave: e="+e.Message);
			}
		}
		public Color IntermediateColor(Color c1, Color c2, double ratio)
		{
			// Linear blend where ratio 1 gives c1 and 0 gives c2. Example: ratio 0.25 between red
			// 255 and 0 gives 63.
			if (ratio >= 1.0) ratio = 1.0;
			int cr,cg,cb;
			int cr1,cg1,cb1;
			int cr2,cg2,cb2;
			cr1 = c1.R; cg1 = c1.G; cb1 = c1.B;
			cr2 = c2.R; cg2 = c2.G; cb2 = c2.B;
			cr = (int)(cr1*ratio + cr2*(1-ratio));
			cg = (int)(cg1*ratio + cg2*(1-ratio));
			cb = (int)(cb1*ratio + cb2*(1-ratio));
			return(Color.FromArgb(cr,cg,cb));
		}
		public Color DifferentColor(Color c1)
		{
			ncolor++;
			int r,g,b;
			// d is c1's weighted brightness divided by 91. Since v1+v2+v3 is 91 when v3 is not cut
			// to 0, r, g and b keep roughly the same brightness while the mix changes with ncolor,
			// until the 255 caps apply.
			double d = (0.3*c1.R+0.59*c1.G+0.11*c1.B)/91;
			int v1 = 13 * (ncolor % 7);
			int v2 = 7  * (ncolor % 13);
			int v3 = 91 - v1 - v2;
			if (v3 < 0) v3 = 0;
			r = (int)(d / 0.3  * v1);
			g =	(int)(d / 0.59 * v2);					
			b = (int)(d / 0.11 * v3);
			if (r > 255) r = 255; if (g > 255) g = 255; if (b > 255) b = 255;
			mainf.debugprint("\nDifferentColor: "+(d*91).ToString()+" "+v1.ToString()+" "+v2.ToString()+" "+v3.ToString()+" "+r.ToString()+" "+g.ToString()+" "+b.ToString());
			return Color.FromArgb(r,g,b);
		}
		public double PeakSearch(bool next)
		{
			// bef starts high so the first difference is very negative, and grad starts low so the
			// first point adds nothing to neg.
			double bef  = 99999;
			double vpeak   = 0;
			double grad = -99999;
			double gradod = 0;
			double neg  = 0;
			foreach (FreqResponseGraphData fd in curcursor.wave.wave)
			{
				// gradod is the slope into this point and grad the slope into the previous one;
				// neg adds up slopes above -2 and is reset by a drop steeper than -2.
				gradod = fd.data - bef;
				if (grad > -2) neg += grad;
				else if(grad < -2) neg = 0;
				// A rise followed by a fall marks the previous point, vpeak, as a peak. It is
				// returned only when the accumulated rise exceeds 10 and it lies above the current
				// cursor.
				if (grad > 0 && gradod < 0 && neg > 5)
				{
					if (neg > 10) if (vpeak > curcursor.freq) return vpeak;
				}
				bef  = fd.data;
				vpeak   = fd.freq;
				grad = gradod;
			}
			return curcursor.freq;
		}

		// ######################################################################
		// ########## junk graphic chip
		// coordinate transport
		public double x2freq(int x)
		{
			// Inverts freq2x. The result then snaps to the first point of the current cursor's
			// wave at or above it; if there is no such point, or the lookup throws, the raw value
			// is returned.
			double vx;
			if (logscale)
			{
				double ymin = (fstart <= 0)?0:Math.Log10(fstart);
				double ymax = Math.Log10(fstop);
				double yd   = ymax - ymin;
				vx = Math.Pow(10, yd * (x - wavearea.Left) / wavearea.Width + ymin);
			}
			else
			{
				double xd = fstop - fstart;
				vx = xd * (x - wavearea.Left) / wavearea.Width + fstart;
			}
			try
			{
				foreach(FreqResponseGraphData fd in curcursor.wave.wave)
				{
					if (vx <= fd.freq+1E-10)		// overshoot prevention
					{
						vx = fd.freq;
						break;
					}				
				}
			}
			catch(Exception){}
			return vx;
		}
		public int freq2x(double freq)
		{
			double v1,ymin,ymax,yd;
			int x;
			if (logscale)
			{
				v1 = Math.Log10(freq);
				ymin = (fstart <= 0)?0:Math.Log10(fstart);
				ymax = Math.Log10(fstop);
				yd = ymax - ymin;
				// Rounds to the nearest pixel; callers keep freq above 0, since the log of 0 is
				// not finite.
				x = (int)((v1 - ymin) / yd * wavearea.Width + 0.5) + wavearea.Left;
				return x;
			}
			else
			{
				double xd = fstop - fstart;
				x = (int)((freq-fstart) / xd * wavearea.Width + 0.5) + wavearea.Left;
				return x;
			}
		}
		// ---------- mouse state
		public bool isOnCursor(FreqResponseGraphCursor cur)
		{
			int ty = wavearea.Top;
			// Below the wave area nothing counts as a hit.
			if (mousey > (wavearea.Top + wavearea.Height)) return false;
			double v = cur.freq;
			int x = freq2x(v);
			if (mousey >= ty)
			{
				// Inside the area a cursor is hit within 6 pixels either side of its line.
				if (mousex < x+7 && mousex > x-7) return true;
			}
			else
			{
				// Above the area the two tab rows drawn by DispCursor are tested by height alone:
				// pos 0 owns the 15 pixels just above, and pos 1 the 15 above those.
				if (cur.pos == 0 && mousey >= ty-15 ) return true;
				if (cur.pos == 1 && mousey >= ty-30 && mousey < ty-15) return true;
			}
			return false;
		}
		public bool isGraphArea()
		{
			return mousex >= 0 && mousey >= 0;
		}
		public bool isWaveArea()
		{
			// True only for a point inside the graph that is not below, left of, right of or above
			// the wave area.
			if (isGraphArea())
			if (isFreqArea())   return false;
			else
			if (isLeftArea())   return false;
			else
			if (isRightArea())  return false;
			else
			if (isCursorArea()) return false;
			else return true;
			return false;
		}
		public bool isFreqArea()
		{
			if (isGraphArea()) return mousey > (wavearea.Top + wavearea.Height);
			return false;
		}
		public bool isLeftArea()
		{
			if (isGraphArea()) return mousey < wavearea.Top + wavearea.Height && mousex < wavearea.Left;
			return false;
		}
		public bool isRightArea()
		{
			if (isGraphArea()) return mousey < wavearea.Top + wavearea.Height && mousex > wavearea.Right;
			return false;
		}
		public bool isCursorArea()
		{
			if (isGraphArea()) return mousey < wavearea.Top;
			return false;
		}
		private void DispCursor(Graphics g)
		{
			try
			{
				// Cursor drawing uses form coordinates, so px and py are added to every graph
				// position here.
				g.SetClip(new Rectangle(px, py, pw, ph));
				foreach (FreqResponseGraphCursor cur in cursor)
				{
					double f = cur.freq;
					if (f <= 0) f = 0.001;		// abouid error at freqcursor.freq = 0 
					System.Drawing.Pen FRGCursorP = (Pen)cur.pen.Clone();
					System.Drawing.Brush FRGCursorB = cur.bgbrush;
					System.Drawing.Brush FRGNameB = cur.namebrush;
					string s = cur.name;
					int xx = freq2x(f) + px;
					int y1 = wavearea.Top + py;
					int y2 = y1 + wavearea.Height;
					// Odd pos raises the name tab 14 pixels so two rows of cursor names can
					// coexist.
					y1 += cur.pos%2 == 0 ? -1 : -15;
					FreqResponseGraphScale scal = (FreqResponseGraphScale)scale[cur.wave.scaleno];
					int yy = (int)(wavearea.Height*(1.0-(scal.perdiv*vdiv - scal.top+cur.data) / (scal.perdiv*vdiv))) 
						+ wavearea.Top + py;    // convert
					if (yy < 0) yy = 5;
					// Compares whole-hertz values so a cursor sitting exactly on fstart or fstop
					// is still drawn.
					if (cur.visible && (int)(f+0.5) >= (int)(fstart+0.5) && (int)(f+0.5) <= (int)(fstop+0.5))
					{
						// cursor line
						if (cursorline)
						{
							g.DrawLine(FRGCursorP, xx, y1, xx, y2);
						}
						// Markers and harmonics are drawn solid even when the cursor's own line
						// pen is dashed.
						FRGCursorP.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
						if (cursorcross)
						{
							g.DrawLine(FRGCursorP, xx-5, yy-5, xx+5, yy+5);
							g.DrawLine(FRGCursorP, xx-5, yy+5, xx+5, yy-5);
						}
						else if (cursorarrow)
						{
							g.DrawLine(FRGCursorP, xx, yy, xx-5, yy-10);
							g.DrawLine(FRGCursorP, xx-1, yy, xx+4, yy-10);
							g.DrawLine(FRGCursorP, xx, yy, xx, yy-13);
						}
						// it is display condition | it is cursor not mine  #
						if (showfreq)
						{			
							// Non-current cursors show their distance from the current cursor
							// instead of an absolute frequency.
							if (deltaf && cur != curcursor)
							{
								s = "⊿"+util.Freq2Str(f-curcursor.freq);
							}
							else
							{
								s = cur.name+util.Freq2Str(f);
							}
						}
						else s = cur.name;
						// Tab width is 7 pixels per character, stored on the cursor in namewidth.
						int xcWidth = 7*s.Length;
						cur.namewidth = xcWidth;
						g.FillRectangle(FRGCursorB, xx-xcWidth/2, y1-13, xcWidth, 13);
						g.DrawString(s, fnt.FRGcursor, FRGNameB, xx-xcWidth/2, y1-14);
						// factor transform level number
						if (showlevel)
						{
							string lv;
							if (deltaf && cur != curcursor)
							{
								lv = "⊿"+util.Double2String_00(cur.data-curcursor.data);
							}
							else
							{
								lv = util.Double2String_00(cur.data);
							}
							if (showlevelnearcur)
							{
								g.DrawString(lv+((FreqResponseGraphScale)scale[cur.wave.scaleno]).unit, fnt.FRGcursor, FRGCursorB,
									xx+2, y1 + 15);
							}
							else
							{
								// The readout goes near the top right of the wave area, and its
								// row depends on the cursor's tab row.
								g.DrawString(s, fnt.FRGcursor, FRGCursorB,
									wavearea.Right-200, y1 + 18);
								g.DrawString(lv+((FreqResponseGraphScale)scale[cur.wave.scaleno]).unit, fnt.FRGcursor, FRGCursorB,
									wavearea.Right-90, y1 + 18);
							}
						}
						// harmonics line
						if (harmonics)
						{
							Pen p = (Pen)FRGCursorP.Clone();
							p.Width = 1;
							f = cur.freq;
							y1 = wavearea.Top + py;
							y2 = y1 + wavearea.Height;
							// Marks harmonics 2 to 10 up to fstop, numbering them only for the
							// current cursor.
							for (int i=2; i<11; i++)
							{
								if (i*f > fstop) break;
								xx = freq2x(i*f) + px;
								g.DrawLine(p, xx, y1, xx, y2);
								if (cur == curcursor) g.DrawString(i.ToString(), fnt.FRGcursor, FRGCursorB,
									xx-4, y1 - 15);
							}
							p.Dispose();
						}
					}		// if visible
					FRGCursorP.Dispose();
				}			// foreach
			}
			catch(Exception e){
				mainf.debugprint("\nFreqResponseGraphForm.DispCursor: e="+e.Message);
			}
		}
    }
}
