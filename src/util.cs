using System;
using System.Windows.Forms;

namespace OBVEVIK
{
    /// <summary>
    /// クラス定義
    /// </summary>
    public class util
    {
        /// <summary>
        /// Any conversion failure, such as bad digits or overflow, becomes 0, which looks the same
        /// as a real zero: "ff" in radix 16 gives 255, "zz" gives 0.
        /// </summary>
        public static int ToInt32(string s, int radix)
        {
            try
            {
                return Convert.ToInt32(s, radix);
            }
            catch
            {
                return 0;
            }
        }
        public static int ToInt32(string s)
        {
            try
            {
                return Convert.ToInt32(s);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Tries a plain parse first, and only if that throws treats the last character as a scale
        /// letter. Example: "4.7k" fails, "4.7" parses, d becomes 1000, result 4700. Letters are
        /// case sensitive ("M" is 1e6, "m" is 1e-3). An unknown letter leaves d at 1, so "12x"
        /// gives 12.
        /// </summary>
        public static double ToDouble(string s)
        {
            if (s.Length == 0) return 0.0;
            try
            {
                return Convert.ToDouble(s);
            }
            catch
            {
                string suff = s.Substring(s.Length - 1);

                double v;
                try { v = Convert.ToDouble(s.Remove(s.Length - 1, 1)); }
                catch { return 0.0; }

                double d = 1.0;
                switch (suff)
                {
                    case "G": d = 1000000000.0; break;
                    case "M": d = 1000000.0; break;
                    case "K": d = 1000.0; break;
                    case "k": d = 1000.0; break;
                    case "m": d = 0.001; break;
                    case "u": d = 0.000001; break;
                    case "n": d = 0.000000001; break;
                    case "p": d = 0.000000000001; break;
                }
                return d * v;
            }
        }
        /// <summary>
        /// Any non-hex character, whitespace included, returns 0 just like '0'.
        /// </summary>
        public static int hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            else if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            else if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            else return 0;
        }

        /// <summary>
        /// Builds digits from the lowest bits upward. Bases 2, 8 and 16 emit enough digits to cover
        /// nbit bits, keeping leading zeros and dropping higher bits: 5 with nbit 4 in base 2 gives
        /// "0101", and 255 with nbit 12 in base 16 gives "0FF". Any radix other than 2, 8, 10 or 11
        /// is treated as 16.
        /// </summary>
        public static string Int2String(int val, int radix, int nbit)
        {
            string s = "";
            switch (radix)
            {
                case 2: // 2進
                    for (int i = 0; i < nbit; i++)
                    {
                        if ( (val & 1) != 0 )
                        {
                            s = "1" + s;
                        }
                        else
                        {
                            s = "0" + s;
                        }
                        val >>= 1;
                    }
                    break;
                case 8: // 8進
                    for (int i = 0; i < (nbit + 2) / 3; i++)
                    {
                        s = (val & 7).ToString() + s;
                        val >>= 3;
                    }
                    break;
                case 10: // 10進
                    s = val.ToString();
                    break;
                // Reads val as nbit-bit two's complement: with nbit 8, rmask is 256, and val 200
                // is at least 128, so it prints -56. Using long keeps the shift valid for nbit 32.
                case 11: // 符号付10進
                    {
                        long rmask = 1L << nbit;
                        if (val >= rmask / 2) val = (int)(val - rmask);
                        s = val.ToString();
                    }
                    break;
                default: // 16進
                    for (int i = 0; i < (nbit + 3) / 4; i++)
                    {
                        s = (val & 15).ToString("X") + s;
                        val >>= 4;
                    }
                    break;
            }
            return s;
        }

        /// <summary>
        /// Scales by thousands but adds no letter, so 2500 gives "2.5" and the caller supplies the
        /// unit.
        /// </summary>
        public static string Double2String_np(double d)
        {
            string s = d < 0 ? "-" : "";
            if (d < 0) d = -d;
            if (d < 1000) return s + d.ToString();
            else if (d < 1000000) return s + (d / 1000).ToString();
            else return s + (d / 1000000).ToString();
        }
        /// <summary>
        /// Picks the largest prefix that keeps the number at or above 1: 0.0047 gives "4.7m". Above
        /// a million the value stays in M.
        /// </summary>
        public static string Double2String(double d)
        {
            if (d == 0) return "0";
            string s = d < 0 ? "-" : "";
            if (d < 0) d = -d;
            if (d < 0.000000001) return s + (d * 1000000000000.0).ToString() + "p";
            else if (d < 0.000001) return s + (d * 1000000000.0).ToString() + "n";
            else if (d < 0.001) return s + (d * 1000000.0).ToString() + "u";
            else if (d < 1) return s + (d * 1000).ToString() + "m";
            else if (d < 1000) return s + d.ToString();
            else if (d < 1000000) return s + (d / 1000).ToString() + "k";
            else return s + (d / 1000000).ToString() + "M";
        }

        public static string Double2String_0(double d)
        {
            // Values within 1e-13 of zero print as "0". Each limit sits just below a power of a
            // thousand, so a value that would round to 1000 in the smaller unit moves up: 0.998
            // gives "998m", but 0.9995 gives "1". Values of 1 and above get no prefix.
            if (d > -0.0000000000001 && d < 0.0000000000001) return "0";
            string s = d < 0 ? "-" : "";
            if (d < 0) d = -d;
            if (d < 0.00000000999) return s + (d * 1000000000000.0).ToString("#0") + "p";
            else if (d < 0.00000999) return s + (d * 1000000000.0).ToString("#0") + "n";
            else if (d < 0.00999) return s + (d * 1000000.0).ToString("#0") + "u";
            else if (d < 0.999) return s + (d * 1000).ToString("#0") + "m";
            else return s + d.ToString("#0");
        }

        public static string Double2String_00(double d)
        {
            if (d > -0.0000000000001 && d < 0.0000000000001) return "0";
            string s = d < 0 ? "-" : "";
            if (d < 0) d = -d;
            // Same ranges as Double2String_0 with two decimals: 0.0125 gives "12.50m".
            if (d < 0.00000000999) return s + (d * 1000000000000.0).ToString("#0.00") + "p";
            else if (d < 0.00000999) return s + (d * 1000000000.0).ToString("#0.00") + "n";
            else if (d < 0.00999) return s + (d * 1000000.0).ToString("#0.00") + "u";
            else if (d < 0.999) return s + (d * 1000).ToString("#0.00") + "m";
            else return s + d.ToString("#0.00");
        }

        /// <summary>
        /// Whole numbers below 1000, otherwise k with three decimals or M with six: 1234567 gives
        /// "1.234567M".
        /// </summary>
        public static string Double2String_000(double d)
        {
            string s = d < 0 ? "-" : "";
            if (d < 0) d = -d;
            if (d < 1000) return s + d.ToString("#0");
            else if (d < 1000000) return s + (d / 1000).ToString("#0.000")+"k";
            else return s + (d / 1000000).ToString("#0.000000")+"M";
        }

        /// <summary>
        /// In these format strings the spaces and unit letters are copied literally, so fractional
        /// digits come out in groups of three: 2500000 gives "2. 500 000 MHz".
        /// </summary>
        public static string Freq2Str(double freq)
        {
            string s = freq < 0 ? "-" : "";
            if (freq < 0) freq = -freq;
            if (freq < 1000) return s + freq.ToString("#0. 0 Hz");
            else if (freq < 1000000) return s + (freq / 1000).ToString("#0. 000 KHz");
            else return s + (freq / 1000000).ToString("#0. 000 000 MHz");
        }

        /// <summary>
        /// Treats value as a period and shows its reciprocal. A zero period shows 0 instead of
        /// dividing by zero. Example: 0.0004 gives 2500, shown as "2.500 kHz".
        /// </summary>
        public static string Time2FreqStr(double value,double clkperiod)
        {
            string unit = "Ｈｚ";
            value = value < 0 ? -value : value;
            double freq = value>0.0?1.0/value:0.0;
            if (freq >= 1000000.0)
            {
                freq /= 1000000.0;
                unit = "MHz";
            }
            else if (freq >= 1000.0)
            {
                freq /= 1000.0;
                unit = "kHz";
            }
            return string.Format("{0:#,##0.000} {1}", freq, unit); 
        }

        /// <summary>
        /// The unit follows clkperiod, not value, so times at one clock resolution share a unit:
        /// with clkperiod 1e-8, value 2.5e-6 gives "2,500 ns", rounded to a whole count.
        /// </summary>
        public static string Time2Str(double value, double clkperiod)
        {
            string unit = "";
            if(clkperiod<0.000001)
            {
                value *= 1000000000; // ns
                unit = "ns";
            }
            else if (clkperiod < 0.001)
            {
                value *= 1000000; // us
                unit = "us";
            }
            else
            {
                value *= 1000; // ms
                unit = "ms";
            }
            return string.Format("{0:#,##0} {1}",value,unit);
        }   
    }
}
