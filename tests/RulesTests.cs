/*
 * Checks the rounding helpers in Calculate against worked cases, and checks the private DBA
 * time-window test on AbsDataCenter through reflection.
 */
using System;
using System.Reflection;
using DordaNia.Maths;
using Xunit;

namespace DordaNia.Tests
{
    public class RulesTests
    {
        // 舍入方式 1 截尾；2 有小数即进到整数；其余按被舍的第一位 >= 方式-1 进位；进位可进入整数部分；负数按绝对值舍入后还原符号。
        [Theory]
        [InlineData("1.239", 2, 1, "1.23")]
        [InlineData("1.235", 2, 6, "1.24")]
        [InlineData("1.234", 2, 6, "1.23")]
        [InlineData("1.995", 2, 6, "2.00")]
        [InlineData("-1.235", 2, 6, "-1.24")]
        [InlineData("2.5", 0, 6, "3")]
        [InlineData("2.4", 0, 6, "2")]
        [InlineData("7.9", 0, 1, "7")]
        [InlineData("0.123456789012", 12, 1, "0.1234567890")]
        [InlineData("-3.0001", 0, 2, "-4")]
        public void FormatResultRounds(string value, int digits, int method, string expected)
        {
            // With method 6 the cut point is 6 - 1 = 5. 1.235 drops a 5 and becomes 1.24, 1.234
            // drops a 4 and stays 1.23, and 1.995 carries into the integer part as 2.00. Twelve
            // requested digits are expected back as ten.
            var result = Calculate.FormatResult(decimal.Parse(value), digits, method);
            Assert.Equal(decimal.Parse(expected), result);
        }

        // 舍入方式 2 在其它重载里同样进到整数，并还原负号。
        [Fact]
        public void RoundUpMethodInTheOtherOverloads()
        {
            // Method 2 on -3.2 rounds the absolute value 3.2 up to 4 and restores the sign. That
            // gives -4 in the ref double form, the ref decimal form and the double-returning form.
            double d = -3.2;
            Calculate.FormatResult(ref d, 0, 2);
            decimal m = -3.2m;
            Calculate.FormatResult(ref m, 0, 2);
            Assert.Equal(-4.0, d);
            Assert.Equal(-4m, m);
            Assert.Equal(-4.0, Calculate.FormatResult(-3.0001, 0, 2));
        }

        static bool Dba(DateTime now, params string[] promotionDays)
        {
            // The method is private and static, so it is found by reflection and invoked with the
            // promotion-day array first and the time second.
            var m = typeof(AbsDataCenter).GetMethod("IsDbaActiveByTime", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)m.Invoke(null, new object[] { promotionDays, now });
        }

        // DBA 时段：周三、周日 01:00–07:59，促销日除外。
        [Fact]
        public void DbaWindowIsWednesdayAndSundayEarlyHoursExceptPromotionDays()
        {
            // A Wednesday at 01:00 and a Sunday at 07:59 are inside the window. 00:59 and 08:00 on
            // that Wednesday, a Tuesday, and a Wednesday passed as a promotion day are all
            // outside.
            Assert.True(Dba(new DateTime(2026, 12, 16, 1, 0, 0)));
            Assert.True(Dba(new DateTime(2026, 12, 20, 7, 59, 0)));
            Assert.False(Dba(new DateTime(2026, 12, 16, 0, 59, 0)));
            Assert.False(Dba(new DateTime(2026, 12, 16, 8, 0, 0)));
            Assert.False(Dba(new DateTime(2026, 12, 15, 3, 0, 0)));
            Assert.False(Dba(new DateTime(2026, 5, 13, 3, 0, 0), "5.13"));
        }
    }
}
