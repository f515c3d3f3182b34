/*
 * Stores raw frequency-response points and builds a corrected copy for display. Add records each
 * point in org and appends its corrected value to wave. A corrected value is the point minus the
 * reference curve in cal, linearly interpolated at that frequency, minus offset; phase values are
 * wrapped into ±180. A drop in frequency between neighbouring points marks the start of a new
 * sweep. Changing cal or offset rebuilds wave from org, so the two lists stay index-aligned.
 */
using System;
using System.Drawing;
using System.Collections;


namespace OBVEVIK
{
	public class FreqResponseGraphWave
	{
	
		public int nsweep = 0;
		public ArrayList org = new ArrayList();
		public ArrayList cal = new ArrayList();
		public ArrayList wave = new ArrayList();
		public double offset = 0.0;
		public int scaleno = 0;
		public Pen pen = new Pen(clr.getcolor());
		public bool isphase = false;
		public bool visible = true;

		public FreqResponseGraphWave()
		{

		}

		public FreqResponseGraphWave(int scaleno)
		{
			this.scaleno = scaleno;
		}

		public FreqResponseGraphWave(int scaleno, bool isphase)
		{
			this.scaleno = scaleno;
			this.isphase = isphase;
		}

		public void ApplyRef()
		{
			wave.Clear();
			foreach (FreqResponseGraphData d in org)
			{
				Hosei(d.freq, d.data);
			}
		}

		public void Add(double freq, double data)
		{
			org.Add(new FreqResponseGraphData(freq, data));

			Hosei(freq, data);				
		}

		/// <summary>
		/// Scans cal in list order for the last point at or below freq and the first point above
		/// it, then interpolates linearly between them.
		/// </summary>
		void Hosei(double freq, double data)
		{
			double v = data;
			double prefreq = -1;
			double predata = 0;
			double nextfreq = -1;
			double nextdata = 0;

			foreach (FreqResponseGraphData d in cal)
			{
				if (d.freq <= freq)
				{
					prefreq = d.freq;
					predata = d.data;
				}
				else if (nextfreq < 0)
				{
					nextfreq = d.freq;
					nextdata = d.data;
				}
				else
				{
					break;
				}
			}

			// Outside the reference range the nearest reference value is held flat. With cal
			// empty, both ends stay 0, so v becomes data - offset.
			if ((prefreq > 0) && (nextfreq < 0))
			{
				nextfreq = 9999000000;
				nextdata = predata;
			}
			else if ((prefreq < 0) && (nextfreq != 0))
			{
				prefreq = 0;
				predata = nextdata;
			}
			
			v = data - ((nextdata - predata) / (nextfreq - prefreq) * (freq - prefreq) + predata) - offset;

			if (isphase)
			{
				while (v > 180.0)
					v = v - 360.0;
				while (v < -180.0)
					v = v + 360.0;
			}
			
			wave.Add(new FreqResponseGraphData(freq, v));
		}					

		public void DelOldTraces(int ntrace)
		{
			while (ntrace < nsweep)
				Del1stTrace();
			
			GC.Collect();
		}

		/// <summary>
		/// Removes points up to the first frequency drop, which is the oldest sweep, from both wave
		/// and org. If there is no drop, everything is removed and nsweep becomes 0.
		/// </summary>
		public void Del1stTrace()
		{
			if (wave.Count == 0)
			{
				nsweep = 0;
				return;
			}

			int i = 1;
			double prefreq = ((FreqResponseGraphData)wave[0]).freq;

			for (; i < wave.Count; i++)
			{
				double freq = ((FreqResponseGraphData)wave[i]).freq;
				if (prefreq > freq)
					break;
				prefreq = freq;
			}

			if (i == wave.Count)
				nsweep = 0;
			else
				nsweep--;

			wave.RemoveRange(0, i);
			org.RemoveRange(0, i);
		}

		/// <summary>
		/// Example: frequencies 1,2,3,1,2 give nsweep 2.
		/// </summary>
		public void tracecount()
		{
			nsweep = 0;
			if (wave.Count == 0)
				return;

			nsweep = 1;

			int i = 1;
			double prefreq = ((FreqResponseGraphData)wave[0]).freq;

			for (; i < wave.Count; i++)
			{
				double freq = ((FreqResponseGraphData)wave[i]).freq;
				if (prefreq > freq)
					nsweep++;
				prefreq = freq;
			}	
		}

		public void WaveClear()
		{
			wave.Clear();
			org.Clear();
			nsweep = 0;
			GC.Collect(2);
		}

		public void CalClear()
		{
			cal.Clear();
			ApplyRef();
		}

		public void ToCal()
		{
			cal = (ArrayList) org.Clone();
	
			if (cal.Count == 0)
				return;

			int i = 0, last = 0;
			double prefreq = ((FreqResponseGraphData)cal[0]).freq;
			// Finds the start of the last of nsweep sweeps and drops everything before it.
			// Example: nsweep 3 and frequencies 1,2,3,1,2,3,1,2 give last = 6, so cal keeps 1,2.
			for (int n = nsweep; n > 1 && i < cal.Count; )
			for (; i < cal.Count; i++)
			{
				double freq = ((FreqResponseGraphData)cal[i]).freq;
				if (prefreq > freq)
				{
					n--;
					prefreq = freq;
					last = i;
					break;
				}
				prefreq = freq;
			}

			cal.RemoveRange(0, last);

			// Unwraps the phase. Each step between raw neighbours is wrapped once into ±180, then
			// added to the previous unwrapped value.
			if (isphase)
			{
				double temp = ((FreqResponseGraphData)cal[0]).data;

				for (int j = 1; j < cal.Count; j++)
				{
					FreqResponseGraphData d = ((FreqResponseGraphData)cal[j]);
					double v = d.data - temp;
					temp = d.data;

					if (v < -180.0)
						v += 360.0;
					else if (v > 180.0)
						v -= 360.0;

					cal[j] = new FreqResponseGraphData(d.freq, ((FreqResponseGraphData)cal[j-1]).data + v);
				}
			}

			ApplyRef();
		}

		public void SetOffset(double offset)
		{
			this.offset = offset;
			ApplyRef();
		}

		public void SetColor(Color color)
		{
			pen.Color = color;
		}

		public Color GetColor()
		{
			return pen.Color;
		}

		public void IncNsweep()
		{
			nsweep++;
		}

		public int GetNsweep()
		{
			return nsweep;
		}
	}
}
