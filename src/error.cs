/*
 * Maps the program's negative integer status codes to short texts and to warning dialogs. Codes
 * are grouped by tens: general results run from 0 down to -4, USB faults start at -10, FPGA faults
 * at -20, then -30 and -40. msg turns any code into a one-line text starting with "E:".
 * ErrorMessageBox shows a dialog, with its own wording for five codes and the msg text for the
 * rest. Both methods are static and keep no state.
 */
using System.Windows.Forms;


namespace OBVEVIK
{
    /// <summary>
    /// クラス定義
    /// </summary>
    public class error
    {
        /// <summary>
        /// Zero means success and has no case in msg, so passing it yields the undefined-error
        /// text.
        /// </summary>
        public const int noerr = 0;
        public const int err = -1;
        public const int invalid = -2;
        public const int mes_noexec = -3;
        public const int mes_interrupt = -4;
        public const int usb_err = -10;
        public const int usb_connect = -11;
        public const int usb_invalid = -12;
        public const int usb_timeout = -13;
        public const int usb_readerr = -14;
        public const int usb_writeerr = -15;
        public const int usb_mutex = -16;
        public const int fpga_err = -20;
        public const int fpga_config = -21;
        public const int at91sam_err = -30;
        public const int op_err = -40;

        /// <summary>
        /// Each text pairs with the code of the same suffix above and ends with a newline, so texts
        /// concatenated one after another each sit on their own line.
        /// </summary>
        public const string msg_err = "E:エラー\n";
        public const string msg_invalid = "E:不正な値\n";
        public const string msg_mes_noexec = "E:実行できません\n";
        public const string msg_mes_interrupt = "E:測定が中断されました\n";
        public const string msg_usb_err = "E:ＵＳＢ　エラー\n";
        public const string msg_usb_connect = "E:ＵＳＢ　接続エラー\n";
        public const string msg_usb_invalid = "E:ＵＳＢ　不正\n";
        public const string msg_usb_timeout = "E:ＵＳＢ　タイムアウト\n";
        public const string msg_usb_readerr = "E:ＵＳＢ　読み込みエラー\n";
        public const string msg_usb_writeerr = "E:ＵＳＢ　書き込みエラー\n";
        public const string msg_usb_mutex = "E:ＵＳＢ　ＭＵＴＥＸ取得エラー\n";
        public const string msg_fpga_err = "E:ＦＰＧＡ　エラー\n";
        public const string msg_fpga_config = "E:ＦＰＧＡ　コンフィグエラー\n";
        public const string msg_at91sam_err = "E:ＡＴ９１ＳＡＭ　エラー\n";
        public const string msg_op_err = "E:操作エラー\n";

        /// <summary>
        /// Looks the code up in a switch over the constants above. Any value not listed, including
        /// noerr and every positive number, falls to the default undefined-error text. Example:
        /// msg(-13) returns msg_usb_timeout.
        /// </summary>
        public static string msg(int errno)
        {
            string m;
            switch (errno)
            {
                case err: m = msg_err; break;
                case invalid: m = msg_invalid; break;
                case mes_noexec: m = msg_mes_noexec; break;
                case mes_interrupt: m = msg_mes_interrupt; break;
                case usb_err: m = msg_usb_err; break;
                case usb_connect: m = msg_usb_connect; break;
                case usb_invalid: m = msg_usb_invalid; break;
                case usb_timeout: m = msg_usb_timeout; break;
                case usb_readerr: m = msg_usb_readerr; break;
                case usb_writeerr: m = msg_usb_writeerr; break;
                case usb_mutex: m = msg_usb_mutex; break;
                case fpga_err: m = msg_fpga_err; break;
                case fpga_config: m = msg_fpga_config; break;
                case at91sam_err: m = msg_at91sam_err; break;
                case op_err: m = msg_op_err; break;
                default: m = "E:未定義エラー"; break;
            }
            return m;
        }

        /// <summary>
        /// Shows a modal warning and reports whether the user pressed Yes. Only mes_interrupt
        /// offers Yes and No, so it is the only code that can return true. Every other dialog has
        /// just an OK button and returns false once dismissed, so the result works as the answer to
        /// the interrupt question.
        /// </summary>
        public static bool ErrorMessageBox(int errno)
        {
            string caption;
            string message;
            switch (errno)
            {
                case mes_noexec:
                    caption = "実行エラー";
                    message = "周波数設定にエラーがあります。\r\r設定を修正してから再度実行してください。";
                    return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.Yes;
                case mes_interrupt:
                    caption = "測定中断";
                    message = "現在、測定中ですが中断しますか？";
                    return MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
                case usb_mutex:
                    caption = "実行エラー";
                    message = "他の測定を実行中のため新たな測定を開始できません。\r\r他のウィンドウでの測定を終了してから再度実行してください。";
                    return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.Yes;
                case usb_connect: // 未接続
                    caption = "USBエラー";
                    message = "USB接続でエラーがおきました。\r\rPCとの USB 接続を確認してください。";
                    return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.Yes;
                case op_err:        // 測定中の操作
                    caption= "";
                    message = "現在測定中のためこの操作はできません。";
                    return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.Yes; 
            }
            // Codes without a tailored dialog reuse the short msg text under a generic caption.
            caption = "エラー";
            message = msg(errno);
            return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.Yes; 
        }

    }
}
