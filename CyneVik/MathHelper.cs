/*
 * Rounds a double to a given number of decimal places, rounding halves up rather than to even.
 */
using System;

namespace CyneVik
{
    public class MathHelper
    {

        /// <summary>
        /// 中式四舍五入（即解决 银行家算法的 四舍六入）
        /// </summary>
        /// <param name="value"></param>
        /// <param name="decimals"></param>
        /// <returns></returns>
        public static double ChinaRound(double value, int decimals)
        {
            // Negative values use floor(x·10^d + 0.5)/10^d, which sends halves toward positive
            // infinity: -2.5 with 0 decimals gives -2, and -2.6 gives -3. Non-negative values
            // round halves away from zero, so 2.5 gives 3.
            if (value < 0)
            {
                return Math.Floor(value * Math.Pow(10, decimals) + 0.5) / Math.Pow(10, decimals);
            }
            else
            {
                return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            }
        }
    }
}
