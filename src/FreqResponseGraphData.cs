/*
 * Holds one frequency-response point: a frequency and its measured value.
 */
namespace OBVEVIK
{
	public class FreqResponseGraphData
	{
		public double freq;
		public double data;

		public FreqResponseGraphData(double freq, double data)
		{
			this.freq = freq;
			this.data = data;
		}
	}
}
