/*
 * Holds shared colours for the frequency-response graph, its cursors and its waves. getcolor hands
 * out wave colours in a fixed rotation through one counter that every caller shares.
 */
using System.Drawing;

namespace OBVEVIK
{
    /// <summary>
    /// クラス定義
    /// </summary>
    public class clr
    {
        public static Color FRGScale = Color.DimGray;
        public static Color FRGSubScale = Color.FromArgb(64, 64, 64);
        public static Color FRGScaleStrong = Color.Silver;
        public static Color FRGName = Color.White;
        public static Color FRGPictBG = Color.Black;
        public static Color FRGGraphBG = Color.FromArgb(16, 16, 32);
        public static Color FRGStrong = Color.Red;

        public static Color Cursor = Color.Yellow;
        public static Color CursorNameBG = Color.Gray;
        public static Color CursorName = Color.Yellow;
        public static Color CursorHighlight = Color.Orange;
        public static Color CursorHighlightNameBG = Color.Orange;
        public static Color CursorHighlightName = Color.Black;

        // 波形ごとに順に使う色
        static Color[] wavecolor = { Color.Lime, Color.Cyan, Color.Magenta, Color.Yellow, Color.Coral, Color.SkyBlue };
        /// <summary>
        /// Counts every getcolor call made so far, across all callers.
        /// </summary>
        static int nwave = 0;

        public static Color getcolor()
        {
            // Each call advances the counter, so the seventh call returns Lime again: 6 % 6 is 0.
            return wavecolor[nwave++ % wavecolor.Length];
        }
    }
}
