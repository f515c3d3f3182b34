//-------------------------------------------------
//               Frequency response cursor
//-------------------------------------------------
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OBVEVIK {
	/// <summary>
	/// Represents a cursor on one frequency response wave, holding a name, a frequency and data
	/// value snapped to a sample of that wave, and a pen and brushes. Normal and Highlight switch
	/// the pen and brushes between dotted and dashed styles and their color sets. Each constructor
	/// stores the wave and applies Normal.
	/// </summary>
	public class FreqResponseGraphCursor {
		public FreqResponseGraphWave wave;
		public string name = "";
		public double freq = 0;
		public double data = 0;
		public int pos = 0;
		public int namewidth = 0;
		public bool visible = true;
		public Pen pen = new Pen(clr.Cursor, 2);
		public SolidBrush bgbrush = new SolidBrush(clr.CursorNameBG);
		public SolidBrush namebrush = new SolidBrush(clr.CursorName);
		
		public FreqResponseGraphCursor(FreqResponseGraphWave wave) {
			this.wave = wave;
			Normal();
		}
		public FreqResponseGraphCursor(FreqResponseGraphWave wave, double freq) {
			this.wave = wave;
			this.freq = freq;
			Normal();
		}
		public FreqResponseGraphCursor(FreqResponseGraphWave wave, string name) {
			this.wave = wave;
			this.name = name;
			Normal();
		}
		public void Normal() {
			pen.Color = clr.Cursor;
			pen.DashStyle = DashStyle.Dot;
			bgbrush.Color = clr.CursorNameBG;
			namebrush.Color = clr.CursorName;
		}
		public void Highlight() {
			pen.Color = clr.CursorHighlight;
			pen.DashStyle = DashStyle.Dash;
			bgbrush.Color = clr.CursorHighlightNameBG;
			namebrush.Color = clr.CursorHighlightName;
		}
		public void SetFreqData() { SetFreqData(freq); }
		/// <summary>
		/// Scans samples from last to first and takes the first one at or below freq+0.001 after
		/// seeing one above it. For samples 100, 200 and 300 with freq 250, 300 sets passed and 200
		/// is taken. If no sample lies above, nothing changes. Exceptions are caught and ignored.
		/// </summary>
		public void SetFreqData(double freq) {
			try {
				bool passed = false;
				for (int i = wave.wave.Count-1; i >= 0; i--) {
					FreqResponseGraphData data = (FreqResponseGraphData)wave.wave[i];
					if (data.freq > freq + 0.001) { passed = true; }
					if (passed && data.freq <= freq + 0.001) {
						this.freq = data.freq;
						this.data = data.data;
						break;
					}
				}
			}
			catch { }
		}
	}
}
