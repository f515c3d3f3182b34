/*
 * Plots the dB magnitude of a first-order low-pass filter: samples it over the graph's own
 * frequency range into a wave, adds a scale and a cursor at the cutoff, then runs the form.
 */
using System;
using System.Windows.Forms;

namespace OBVEVIK
{
    // 周波数特性グラフ (FreqResponseGraphForm) の例: 1MHz の1次ローパスフィルターの振幅特性
    static class FreqResponseGraphExample
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            MainForm mf = new MainForm();
            FreqResponseGraphForm graph = new FreqResponseGraphForm(mf);
            graph.Text = "周波数特性 (1次 LPF fc=1MHz)";

            graph.scale.Add(new FreqResponseGraphScale(10, 5, "MAG", "dB", 0));

            FreqResponseGraphWave wave = new FreqResponseGraphWave(0);
            double fc = 1.0e6;
            // Steps by one 500th of the span, giving about 501 points.
            for (double f = graph.fstart; f <= graph.fstop; f += (graph.fstop - graph.fstart) / 500)
            {
                // At f = fc this gives -10·log10(2), about -3.01 dB.
                wave.Add(f, -10 * Math.Log10(1 + (f / fc) * (f / fc)));
            }
            graph.wavelist.Add(wave);

            FreqResponseGraphCursor cursor = new FreqResponseGraphCursor(wave, fc);
            cursor.SetFreqData();
            graph.cursor.Add(cursor);
            graph.curcursor = cursor;

            graph.ClientSize = new System.Drawing.Size(800, 500);
            Application.Run(graph);
        }
    }
}
