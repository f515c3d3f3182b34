/*
 * Checks the frequency-response wave's reference correction, phase wrapping and sweep bookkeeping
 * without a window, then the graph form's frequency-to-pixel mapping, peak search and mouse
 * handling with one wave and one cursor. Sweeps builds waves whose sweeps all share the points 1k,
 * 2k, 3k and so on.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OBVEVIK.Tests
{
    public class FreqResponseGraphTests
    {
        static FreqResponseGraphWave Sweeps(params double[][] sweeps)
        {
            var w = new FreqResponseGraphWave(0);
            foreach (var s in sweeps)
                for (int i = 0; i < s.Length; i++) w.Add(1000 * (i + 1), s[i]);
            w.tracecount();
            return w;
        }

        static double[] Data(FreqResponseGraphWave w) { return w.wave.Cast<FreqResponseGraphData>().Select(d => d.data).ToArray(); }

        [Fact]
        public void ReferenceCorrectionInterpolatesAndSubtractsOffset()
        {
            var w = Sweeps(new double[] { 2, 4, 6 });                      // reference at 1k, 2k, 3k
            w.ToCal();
            // Corrected against itself, the reference reads 0 at each of its points.
            Assert.Equal(new double[] { 0, 0, 0 }, Data(w));
            w.WaveClear();
            w.SetOffset(1);
            w.Add(1500, 10);                                               // reference 3 between 1k and 2k
            w.Add(500, 10);                                                // below the first: first value
            w.Add(5000, 10);                                               // above the last: last value
            // Each value is the data minus the interpolated reference minus the offset of 1:
            // 10-3-1 = 6 at 1.5k, 10-2-1 = 7 below the range and 10-6-1 = 3 above it.
            Assert.Equal(new double[] { 6, 7, 3 }, Data(w));
            w.CalClear();
            // Without the reference only the offset is removed: 10-1 = 9.
            Assert.Equal(new double[] { 9, 9, 9 }, Data(w));
        }

        [Fact]
        public void PhaseWrapsToPlusMinus180()
        {
            var w = new FreqResponseGraphWave(0, true);
            w.Add(1000, 350);
            w.Add(2000, -300);
            w.Add(3000, 170);
            // Angles are folded by whole turns into ±180: 350-360 = -10, -300+360 = 60, and 170
            // stays unchanged.
            Assert.Equal(new double[] { -10, 60, 170 }, Data(w));
        }

        [Fact]
        public void TraceCountAndDeleteFirstTrace()
        {
            var w = Sweeps(new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 });
            Assert.Equal(2, w.GetNsweep());
            w.Del1stTrace();
            Assert.Equal(1, w.GetNsweep());
            // Deleting the first sweep leaves the second sweep's values, and the raw list org also
            // shrinks to three points.
            Assert.Equal(new double[] { 4, 5, 6 }, Data(w));
            Assert.Equal(3, w.org.Count);
        }

        [Fact]
        public void ToCalTakesLastSweep()
        {
            var w = Sweeps(new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 }, new double[] { 7, 8, 9 });
            w.ToCal();
            Assert.Equal(new double[] { 7, 8, 9 }, w.cal.Cast<FreqResponseGraphData>().Select(d => d.data).ToArray());
            // The last sweep, 7, 8, 9, becomes the reference, so each sweep shifts by its
            // difference from it: 1-7 = -6, 4-7 = -3, 7-7 = 0.
            Assert.Equal(new double[] { -6, -6, -6, -3, -3, -3, 0, 0, 0 }, Data(w));
            w.IncNsweep();                                                 // a new sweep counted, no points yet
            // ToCal on an empty last sweep runs on a background thread so that a hang fails the 2
            // s join instead of blocking the tests; the reference must stay as it was.
            var t = new System.Threading.Thread(w.ToCal) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(2000));
            Assert.Equal(new double[] { 7, 8, 9 }, w.cal.Cast<FreqResponseGraphData>().Select(d => d.data).ToArray());
        }

        [Fact]
        public void CursorLandsOnDataPoint()
        {
            var w = Sweeps(new double[] { 1, 2, 3, 4 });
            var c = new FreqResponseGraphCursor(w);
            c.SetFreqData(2500);
            // 2500 lies exactly between 2000 and 3000, and the cursor takes 2000; an exact
            // frequency lands on its own point.
            Assert.Equal(2000, c.freq);
            Assert.Equal(2, c.data);
            c.SetFreqData(3000);
            Assert.Equal(3000, c.freq);
            Assert.Equal(3, c.data);
        }

        static FreqResponseGraphForm Graph(MainForm mf, FreqResponseGraphWave w)
        {
            var g = new FreqResponseGraphForm(mf);
            g.scale.Add(new FreqResponseGraphScale(10, 10, "MAG", "dB", 0));
            g.wavelist.Add(w);
            g.curcursor = new FreqResponseGraphCursor(w);
            g.cursor.Add(g.curcursor);
            g.fstart = 0;
            g.fstop = 10000;
            g.Show();
            // ReSize runs after Show and sets wavearea, which the tests use to compute pixel
            // positions.
            g.ReSize();
            return g;
        }

        [Fact]
        public void FrequencyAndXInLinearAndLogScale()
        {
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var g = Graph(mf, new FreqResponseGraphWave(0));
                var a = g.wavearea;
                // In linear scale 5000 is half of 0 to 10000, so it maps to the middle pixel with
                // one pixel allowed for rounding; mapping back must land within one pixel's worth
                // of frequency, 10000 / width.
                Assert.InRange(g.freq2x(5000), a.Left + a.Width / 2, a.Left + a.Width / 2 + 1);
                Assert.Equal(5000, g.x2freq(a.Left + a.Width / 2), 10000.0 / a.Width);
                Assert.Equal(a.Right, g.freq2x(10000));
                g.logscale = true;
                g.fstart = 10;
                g.fstop = 1000;
                // In log scale the middle of 10 to 1000 is their geometric mean, 100.
                Assert.InRange(g.freq2x(100), a.Left + a.Width / 2, a.Left + a.Width / 2 + 1);
                Assert.Equal(100, g.x2freq(a.Left + a.Width / 2), 2);
                g.Close();
                mf.Close();
            });
        }

        [Fact]
        public void PeakSearchFindsNextPeak()
        {
            var w = new FreqResponseGraphWave(0);
            // The peaks are at 300 (value 15) and 900 (value 20).
            double[] d = { 0, 5, 10, 15, 10, 5, 0, 5, 10, 20, 10, 0 };
            for (int i = 0; i < d.Length; i++) w.Add(100 * i, d[i]);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var g = Graph(mf, w);
                g.curcursor.SetFreqData(0);
                // With true, each search returns the next peak above the cursor frequency rather
                // than the highest one; from the last peak it returns the cursor frequency
                // unchanged.
                Assert.Equal(300, g.PeakSearch(true));
                g.curcursor.SetFreqData(300);
                Assert.Equal(900, g.PeakSearch(true));
                g.curcursor.SetFreqData(900);
                Assert.Equal(900, g.PeakSearch(true));                     // no further peak
                g.Close();
                mf.Close();
            });
        }

        [Fact]
        public void DragMovesCursorAlongWaveAndWheelZoomsAroundIt()
        {
            var w = new FreqResponseGraphWave(0);
            // Point i sits at 100*i Hz with value -i, so the cursor's value shows which point it
            // landed on.
            for (int i = 0; i <= 100; i++) w.Add(100 * i, -i);
            Ui.Run(() =>
            {
                var mf = Ui.Main();
                var g = Graph(mf, w);
                g.curcursor.SetFreqData(3000);
                var a = g.wavearea;
                int y = a.Top + a.Height / 2;
                Ui.Raise(g, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, g.freq2x(3000), y, 0));
                Ui.Raise(g, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, g.freq2x(7000), y, 0));
                Ui.Raise(g, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, g.freq2x(7000), y, 0));
                // Pressing at the cursor and dragging to 7000 moves it along the wave onto point
                // 70, whose value is -70.
                Assert.Equal(7000, g.curcursor.freq);
                Assert.Equal(-70, g.curcursor.data);
                Ui.Raise(g, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, g.freq2x(2000), y, 0));
                Assert.Equal(7000, g.curcursor.freq);                      // no longer dragging

                Ui.Raise(g, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                // One wheel step up halves the span around the cursor, from 10000 to 5000, giving
                // 7000 ± 2500 = 4500 to 9500; a step down doubles it to 7000 ± 5000 = 2000 to
                // 12000.
                Assert.Equal(4500, g.fstart);
                Assert.Equal(9500, g.fstop);
                Ui.Raise(g, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(2000, g.fstart);
                Assert.Equal(12000, g.fstop);
                // The log must show no exception text after the mouse handling.
                Assert.DoesNotContain("e=", Ui.Log(mf));
                g.Close();
                mf.Close();
            });
        }
    }
}
