/*
 * Rounds a number to a given count of decimal places by working on its printed text rather than
 * with Math.Round. The four FormatResult overloads, for double or decimal and either updating a
 * ref argument or returning a value, all follow the same steps: strip the sign, print twelve
 * fraction digits, split at the point, apply a rule chosen by roundMethod, rebuild the number as
 * text and restore the sign. DalCalculate loads a company's decimal-place and rounding settings
 * from Sys_ParameterDetail into the CalculateBase properties and sends its own FormatResult to the
 * decimal overload.
 */
using System;
using System.Data;
using System.Linq;
using System.Diagnostics.Eventing;
using BC.InterfaceLib.Maths;

namespace DordaNia.Maths
{
    /// <summary>
    /// Rules by roundMethod: 1 truncates after digist places. 2 ignores digist and rounds up to a
    /// whole number when any of the first ten fraction digits is non-zero. Any other value adds one
    /// unit in the last kept place when the next digit is at least roundMethod - 1. With
    /// roundMethod 6 this is half-up: 2.345 to two places has next digit 5, and 5 &gt;= 5 gives
    /// 2.35.
    /// </summary>
    public class Calculate
    {

        /// <summary>
        /// 按系统参数，舍入计算结果
        /// </summary>
        /// <param name="result">计算结果</param>
        /// <param name="digist">保留小数</param>
        /// <param name="roundMethod">舍入方式</param>
        public static void FormatResult(ref double result, int digist, int roundMethod)
        {

            string ip = string.Empty;
            string SP = string.Empty;
            // Zero is left as it is; every other value goes through the text steps below.
            if (result != 0)
            {

                // The sign is saved and the absolute value is rounded, so rounding acts on the
                // magnitude: -2.345 becomes 2.345, is rounded, and is negated at the end.
                int symbol = 1;
                if (result < 0)
                {
                    symbol = -1;
                    result = Math.Abs(result); //先将负数处理为绝对值
                }
                //保留小数最多为小数点后10位
                if (digist < 0 || digist > 10) digist = 10;
                // Format "0." padded to fourteen characters gives twelve fraction digits, so the
                // digit after the tenth kept one can still be checked.
                SP = "0.".PadRight(14, '0');
                ip = result.ToString(SP); //取得12位小数
                string iTmp = "0";
                string iTmp2 = "0";

                // For 2.345 the text is "2.345000000000", and splitting it gives the integer part
                // "2" and the fraction "345000000000".
                string[] strTmp = ip.Split('.');

                iTmp = strTmp[0];
                // A 1 is put in front of the twelve fraction digits so they can be parsed as a
                // number without losing leading zeros, and so that a carry out of the kept digits
                // shows up as that 1 turning into 2. Index k of this string holds fraction digit
                // k.
                iTmp2 = "1" + strTmp[1];

                if (roundMethod == 2)
                {
                    // Only the first ten fraction digits are checked: 2.00000000001 has ten zeros
                    // there and stays 2, while 2.001 becomes 3 whatever digist is.
                    if (Convert.ToDecimal(iTmp2.Substring(1, 10)) > 0)
                    {
                        result = (Convert.ToDouble(iTmp) + 1) * symbol;
                    }
                    else
                    {
                        result = Convert.ToDouble(iTmp) * symbol;
                    }
                }
                else
                {
                    string strTmp1 = string.Empty;

                    // The digit just after the last kept one; the leading 1 makes index digist + 1
                    // land on it. For 2.345 with digist 2, iTmp2 is "1345000000000" and iChk is
                    // "5".
                    string iChk = iTmp2.Substring(digist + 1, 1);

                    // With no decimals kept, the choice is only between the integer part and the
                    // integer part plus one.
                    if (digist == 0)//整数
                    {
                        if (roundMethod == 1)
                        {
                            strTmp1 = iTmp;
                        }
                        else
                        {
                            // Rounds up when the first fraction digit is at least roundMethod - 1.
                            // With DalCalculate's default roundMethod of 5, 2.4 becomes 3 and 2.3
                            // stays 2.
                            if (Convert.ToInt32(iChk) >= (roundMethod - 1))//进位
                            {
                                strTmp1 = Convert.ToDecimal(iTmp) + 1 + "";
                            }
                            else//舍值前面整数
                            {
                                strTmp1 = iTmp;
                            }

                        }
                    }
                    else//小数
                    {
                        // The leading 1 followed by the kept digits, for example 134 for 2.345
                        // with digist 2.
                        decimal iTmp1 = Convert.ToDecimal(iTmp2.Substring(0, digist + 1));
                        decimal iTmp3;
                        if (roundMethod == 1)
                        {
                            // Truncation: dropping the leading 1 from "134" keeps "34", which
                            // gives 2.34.
                            strTmp1 = iTmp + "." + iTmp1.ToString().Substring(1, digist);
                        }
                        else
                        {
                            if (Convert.ToInt32(iChk) >= (roundMethod - 1))
                            {
                                // Adds one unit in the last kept place: 134 becomes 135, which
                                // reads back as 2.35.
                                iTmp3 = iTmp1 + 1;

                                // A leading 2 means the kept digits overflowed. For 2.995 to two
                                // places, 199 + 1 = 200, so the integer part rises to 3 and the
                                // digits become "00", which gives 3.
                                if (iTmp3.ToString().Substring(0, 1) == "1")
                                {
                                    strTmp1 = iTmp + "." + iTmp3.ToString().Substring(1, digist);
                                }
                                else
                                {
                                    strTmp1 = (Convert.ToDecimal(iTmp) + 1 + "") + "." + iTmp3.ToString().Substring(1, digist);
                                }
                            }
                            else
                            {
                                // The next digit is below the threshold, so the printed digits are
                                // kept as they are: 2.344 gives 2.34.
                                strTmp1 = iTmp + "." + iTmp2.Substring(1, digist);
                            }
                        }
                    }
                    // The rebuilt text is parsed back, and the saved sign is applied.
                    result = Convert.ToDouble(strTmp1) * symbol;
                }
            }
        }

        /// <summary>
        /// 按系统参数，返回舍入计算结果
        /// </summary>
        /// <param name="result">计算结果</param>
        /// <param name="digist">保留小数</param>
        /// <param name="roundMethod">舍入方式</param>
        public static double FormatResult(double result, int digist, int roundMethod)
        {

            // Uses the same steps as the ref double overload but returns the value. Zero comes
            // back unchanged, and roundMethod 2 returns at once with the sign already applied.
            if (result != 0)
            {

                int symbol = 1;
                if (result < 0)
                {
                    symbol = -1;
                    result = Math.Abs(result); //先将负数处理为绝对值
                }
                //保留小数最多为小数点后10位
                if (digist < 0 || digist > 10) digist = 10;
                string ip = string.Empty;
                string SP = string.Empty;
                SP = "0.".PadRight(14, '0');
                ip = result.ToString(SP); //取得12位小数
                string iTmp = "0";
                string iTmp2 = "0";

                string[] strTmp = ip.Split('.');

                iTmp = strTmp[0];
                iTmp2 = "1" + strTmp[1];

                if (roundMethod == 2)
                {
                    if (Convert.ToDecimal(iTmp2.Substring(1, 10)) > 0)
                    {
                        return (Convert.ToDouble(iTmp) + 1) * symbol;
                    }
                    else
                    {
                        return Convert.ToDouble(iTmp) * symbol;
                    }
                }

                string strTmp1 = string.Empty;

                // As in the ref overload, the leading 1 in iTmp2 puts the first dropped fraction
                // digit at index digist + 1.
                string iChk = iTmp2.Substring(digist + 1, 1);

                if (digist == 0)//整数
                {
                    if (roundMethod == 1)
                    {
                        strTmp1 = iTmp;
                    }
                    else
                    {
                        if (Convert.ToInt32(iChk) >= (roundMethod - 1))//进位
                        {
                            strTmp1 = Convert.ToDecimal(iTmp) + 1 + "";
                        }
                        else//舍值前面整数
                        {
                            strTmp1 = iTmp;
                        }

                    }
                }
                else//小数
                {
                    decimal iTmp1 = Convert.ToDecimal(iTmp2.Substring(0, digist + 1));
                    decimal iTmp3;
                    if (roundMethod == 1)
                    {
                        strTmp1 = iTmp + "." + iTmp1.ToString().Substring(1, digist);
                    }
                    else
                    {
                        if (Convert.ToInt32(iChk) >= (roundMethod - 1))
                        {
                            iTmp3 = iTmp1 + 1;

                            if (iTmp3.ToString().Substring(0, 1) == "1")
                            {
                                strTmp1 = iTmp + "." + iTmp3.ToString().Substring(1, digist);
                            }
                            else
                            {
                                // The carry case: the integer part goes up by one and the kept
                                // digits come from the overflowed value, so 0.999 to two places
                                // gives "1.00".
                                strTmp1 = (Convert.ToDecimal(iTmp) + 1 + "") + "." + iTmp3.ToString().Substring(1, digist);
                            }
                        }
                        else
                        {
                            strTmp1 = iTmp + "." + iTmp2.Substring(1, digist);
                        }
                    }
                }
                result = Convert.ToDouble(strTmp1) * symbol;
            }
            return result;
        }

        /// <summary>
        /// 按系统参数，舍入计算结果
        /// </summary>
        /// <param name="result">计算结果</param>
        /// <param name="digist">保留小数</param>
        /// <param name="roundMethod">舍入方式</param>
        public static void FormatResult(ref decimal result, int digist, int roundMethod)
        {

            string ip = string.Empty;
            string SP = string.Empty;
            // Decimal form of the ref overload, with the same digit rules. The integer part and
            // the rebuilt text are parsed as decimal, so a value with twelve or fewer decimals
            // prints exactly the digits it stores.
            if (result != 0)
            {

                int symbol = 1;
                if (result < 0)
                {
                    symbol = -1;
                    result = Math.Abs(result); //先将负数处理为绝对值
                }
                //保留小数最多为小数点后10位
                if (digist < 0 || digist > 10) digist = 10;
                SP = "0.".PadRight(14, '0');
                ip = result.ToString(SP); //取得12位小数
                string iTmp = "0";
                string iTmp2 = "0";

                string[] strTmp = ip.Split('.');

                iTmp = strTmp[0];
                iTmp2 = "1" + strTmp[1];

                if (roundMethod == 2)
                {
                    if (Convert.ToDecimal(iTmp2.Substring(1, 10)) > 0)
                    {
                        // Rounding up works on the magnitude, so 2.001m becomes 3m and -2.001m
                        // becomes -3m.
                        result = (Convert.ToDecimal(iTmp) + 1) * symbol;
                    }
                    else
                    {
                        result = Convert.ToDecimal(iTmp) * symbol;
                    }
                }
                else
                {
                    string strTmp1 = string.Empty;

                    string iChk = iTmp2.Substring(digist + 1, 1);

                    if (digist == 0)//整数
                    {
                        if (roundMethod == 1)
                        {
                            strTmp1 = iTmp;
                        }
                        else
                        {
                            if (Convert.ToInt32(iChk) >= (roundMethod - 1))//进位
                            {
                                strTmp1 = Convert.ToDecimal(iTmp) + 1 + "";
                            }
                            else//舍值前面整数
                            {
                                strTmp1 = iTmp;
                            }

                        }
                    }
                    else//小数
                    {
                        decimal iTmp1 = Convert.ToDecimal(iTmp2.Substring(0, digist + 1));
                        decimal iTmp3;
                        if (roundMethod == 1)
                        {
                            strTmp1 = iTmp + "." + iTmp1.ToString().Substring(1, digist);
                        }
                        else
                        {
                            if (Convert.ToInt32(iChk) >= (roundMethod - 1))
                            {
                                iTmp3 = iTmp1 + 1;

                                if (iTmp3.ToString().Substring(0, 1) == "1")
                                {
                                    strTmp1 = iTmp + "." + iTmp3.ToString().Substring(1, digist);
                                }
                                else
                                {
                                    strTmp1 = (Convert.ToDecimal(iTmp) + 1 + "") + "." + iTmp3.ToString().Substring(1, digist);
                                }
                            }
                            else
                            {
                                strTmp1 = iTmp + "." + iTmp2.Substring(1, digist);
                            }
                        }
                    }
                    result = Convert.ToDecimal(strTmp1) * symbol;
                }
            }
        }

        /// <summary>
        /// 按系统参数，舍入计算结果
        /// </summary>
        /// <param name="result">计算结果</param>
        /// <param name="digist">保留小数</param>
        /// <param name="roundMethod">舍入方式</param>
        public static decimal FormatResult(decimal result, int digist, int roundMethod)
        {

            // Returning decimal form of the same rules; DalCalculate.FormatResult calls this
            // overload.
            if (result != 0)
            {

                int symbol = 1;
                if (result < 0)
                {
                    symbol = -1;
                    result = Math.Abs(result); //先将负数处理为绝对值
                }
                //保留小数最多为小数点后10位
                if (digist < 0 || digist > 10) digist = 10;
                string ip = string.Empty;
                string SP = string.Empty;
                SP = "0.".PadRight(14, '0');
                ip = result.ToString(SP); //取得12位小数
                string iTmp = "0";
                string iTmp2 = "0";

                string[] strTmp = ip.Split('.');

                iTmp = strTmp[0];
                iTmp2 = "1" + strTmp[1];

                if (roundMethod == 2)
                {
                    if (Convert.ToDecimal(iTmp2.Substring(1, 10)) > 0)
                    {
                        return (Convert.ToDecimal(iTmp) + 1) * symbol;
                    }
                    else
                    {
                        return Convert.ToDecimal(iTmp) * symbol;
                    }
                }
                string strTmp1 = string.Empty;

                string iChk = iTmp2.Substring(digist + 1, 1);

                if (digist == 0)//整数
                {
                    if (roundMethod == 1)
                    {
                        strTmp1 = iTmp;
                    }
                    else
                    {
                        if (Convert.ToInt32(iChk) >= (roundMethod - 1))//进位
                        {
                            strTmp1 = Convert.ToDecimal(iTmp) + 1 + "";
                        }
                        else//舍值前面整数
                        {
                            strTmp1 = iTmp;
                        }

                    }
                }
                else//小数
                {
                    decimal iTmp1 = Convert.ToDecimal(iTmp2.Substring(0, digist + 1));
                    decimal iTmp3;
                    if (roundMethod == 1)
                    {
                        strTmp1 = iTmp + "." + iTmp1.ToString().Substring(1, digist);
                    }
                    else
                    {
                        if (Convert.ToInt32(iChk) >= (roundMethod - 1))
                        {
                            iTmp3 = iTmp1 + 1;

                            if (iTmp3.ToString().Substring(0, 1) == "1")
                            {
                                strTmp1 = iTmp + "." + iTmp3.ToString().Substring(1, digist);
                            }
                            else
                            {
                                strTmp1 = (Convert.ToDecimal(iTmp) + 1 + "") + "." + iTmp3.ToString().Substring(1, digist);
                            }
                        }
                        else
                        {
                            strTmp1 = iTmp + "." + iTmp2.Substring(1, digist);
                        }
                    }
                }
                result = Convert.ToDecimal(strTmp1) * symbol;
            }
            // Zero and every result built by the branches above leave the method here; roundMethod
            // 2 has already returned earlier.
            return result;
        }
    }

    /// <summary>
    /// Company-specific rounding settings for CalculateBase, loaded once in the constructor.
    /// </summary>
    public class DalCalculate : CalculateBase
    {
        private string _companyid;

        /// <summary>
        /// Falls back to the default when no row matches or the value is not an integer.
        /// </summary>
        private int GetValue(DataTable dt, string where, int defaultvalue)
        {
            // Only the first matching row is read, so if a parameter code appears twice, the row
            // that Select returns first wins.
            DataRow[] rows = dt.Select(where);
            if (rows.Length == 0) return defaultvalue;
            string val = rows[0]["SysParaValue"].ToString();
            int result = defaultvalue;
            // A failed TryParse sets result to 0, so the default has to be put back explicitly.
            if (!int.TryParse(val, out result)) result = defaultvalue;
            return result;
        }

        public DalCalculate(string companyid, FrmBCApi.DBInfo.BcDbHelper db)
        {
            this._companyid = companyid;

           // The company id is placed inside the quoted literal by text replacement, after its
           // single quotes are doubled and a null id is turned into an empty string.
           string sql = @"SELECT d.SysParaCode,d.SysParaValue
             FROM dbo.Sys_ParameterDetail d WHERE d.CompanyID ='@CompanyID' AND d.SysParaCode IN ('C0007','C0005','C0004')";

           DataTable dt = db.ExecutQuery(sql.Replace("@CompanyID", (companyid ?? string.Empty).Replace("'", "''")));


           // A missing or non-integer setting falls back to 2 decimals for AmountDecimal and
           // PriceDecimal and to 5 for RoundMethod.
           AmountDecimal = GetValue(dt,"SysParaCode='C0005'",2);
           PriceDecimal = GetValue(dt, "SysParaCode='C0004'", 2);
           RoundMethod = GetValue(dt, "SysParaCode='C0007'", 5);
        }

        public override decimal FormatResult(decimal result, int digist, int roundMethod)
        {
            // Overrides the base rounding with the static decimal FormatResult, so calls through
            // CalculateBase follow the same text-based rules as direct calls.
            return Calculate.FormatResult(result,digist,roundMethod);
        }
    }
}
