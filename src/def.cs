namespace OBVEVIK
{
    /// <summary>
    /// クラス定義
    /// </summary>
    public class def
    {
        // 復調器の周波数 (既定値 15)
        public static string[] demodfreqstrtbl = {
            "594k", "693k", "954k", "1134k", "1242k", "1.9M", "3.5M", "3.925M",
            "5M", "6.055M", "7M", "7.1M", "9.595M", "10M", "10.1M", "14M",
            "15M", "18.068M", "21M", "24.89M", "28M" };

        // 周波数ステップ (既定値 7)
        public static string[] demodfreqstepstrtbl = {
            "1", "5", "10", "50", "100", "200", "500", "1k",
            "5k", "9k", "10k", "100k", "1M" };

        // ゲイン: 0 は AGC、1 以降は PCM1754 の 6dB ステップ (gain-1)
        public static string[] demodgainstrtbl = {
            "AGC",
            "0 dB", "6 dB", "12 dB", "18 dB", "24 dB", "30 dB", "36 dB", "42 dB",
            "48 dB", "54 dB", "60 dB", "66 dB", "72 dB", "78 dB", "84 dB", "90 dB" };

        // 復調方式
        public static string[] demodmodstrtbl = { "CW/DATA", "AM", "SSB-L", "SSB-U" };

        // PRE-1 の周波数 (bandtable, tune*table と同じ並び。1..16 は周波数の高い順)
        public static string[] prefreqstrtbl = {
            "OFF",
            "30M", "24M", "18M", "14M",
            "12M", "10M", "8M", "6M",
            "5M", "4M", "3M", "2M",
            "1.6M", "1.2M", "800k", "500k" };

        // PRE-1 のバンド切替コード (Band 0..7)
        public static int[] prebandtbl = { 0x00, 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40 };
    }
}
