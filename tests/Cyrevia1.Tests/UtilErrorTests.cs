/*
 * Checks the number parsing and formatting helpers in util and the text that error.msg returns for
 * each error number. In util, the suffixes M, k and m scale by 1e6, 1e3 and 1e-3, and unreadable
 * input gives 0.
 */
using Xunit;

namespace OBVEVIK.Tests
{
    public class UtilErrorTests
    {
        [Fact]
        public void ToDoubleReadsSuffixesAndFallsBackToZero()
        {
            Assert.Equal(14e6, util.ToDouble("14M"));
            Assert.Equal(594e3, util.ToDouble("594k"));
            // Compared to 12 decimals because 3 times 1e-3 need not be exact in binary.
            Assert.Equal(3e-3, util.ToDouble("3m"), 12);
            Assert.Equal(7.1, util.ToDouble("7.1"));
            Assert.Equal(12, util.ToDouble("12x"));                       // unknown suffix: as is
            Assert.Equal(0, util.ToDouble(""));
            Assert.Equal(0, util.ToDouble("abc"));
        }

        [Fact]
        public void ToInt32FallsBackToZero()
        {
            Assert.Equal(0x1230, util.ToInt32("1230", 16));
            Assert.Equal(0, util.ToInt32("xyz", 16));
            Assert.Equal(170, util.ToInt32("170"));
            Assert.Equal(0, util.ToInt32(""));
            // The decimal point makes the text invalid as an integer, so the result is 0.
            Assert.Equal(0, util.ToInt32("1.5"));
        }

        [Fact]
        public void Double2StringFormsRoundTripThroughToDouble()
        {
            Assert.Equal("14.001M", util.Double2String(14001000));
            Assert.Equal("-2.5k", util.Double2String(-2500));
            Assert.Equal("500", util.Double2String(500));
            Assert.Equal("2m", util.Double2String(0.002));
            Assert.Equal("0", util.Double2String(0));
            // Compared to 3 decimals because the formatted text may round, so the round trip need
            // not be exact.
            Assert.Equal(13.981e6, util.ToDouble(util.Double2String(13.981e6)), 3);
            Assert.Equal("1.5", util.Double2String_np(1500));
            // Rounds to a whole number, and values below 1 switch to the m suffix, so 0.5 becomes
            // 500m.
            Assert.Equal("-12", util.Double2String_0(-12.4));
            Assert.Equal("500m", util.Double2String_0(0.5));
            Assert.Equal("3.25", util.Double2String_00(3.25));
            Assert.Equal("0", util.Double2String_00(0));
        }

        [Fact]
        public void ErrorMessagesByNumber()
        {
            Assert.Equal(error.msg_usb_connect, error.msg(error.usb_connect));
            Assert.Equal(error.msg_fpga_config, error.msg(error.fpga_config));
            Assert.Equal(error.msg_op_err, error.msg(-40));
            // Any number without its own message gets a fixed fallback text.
            Assert.Equal("E:未定義エラー", error.msg(12345));
        }
    }
}
