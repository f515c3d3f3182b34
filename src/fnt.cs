/*
 * Holds shared Courier Font objects, created once when the class is first used and read through
 * static fields. Only the point sizes differ, from 6 to 18, and the name prefixes group related
 * fonts.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OBVEVIK
{
    /// <summary>
    /// クラス定義
    /// </summary>
    public class fnt
    {
        public static Font TGName = new Font("Courier", 8);
        public static Font TGCursor = new Font("Courier", 8);
        public static Font TGWaveValue = new Font("Courier", 7);
        public static Font TGTime = new Font("Courier", 8);

        public static Font FRGnormal = new Font("Courier", 9);
        public static Font FRGmid = new Font("Courier", 7);
        public static Font FRGsmall = new Font("Courier", 6);
        public static Font FRGcursor = new Font("Courier", 8);

        public static Font Terminal = new Font("Courier", 8);
      
        public static Font FreqC = new Font("Courier", 18);
    }
}
