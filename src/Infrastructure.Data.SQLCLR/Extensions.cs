using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Infrastructure.Data.SQLCLR
{
    public enum RoundingType
    {
        [Description("To Nearest")]
        ToNearest = 0,

        [Description("Round Up")]
        RoundUp = 1,

        [Description("Round Down")]
        RoundDown = 2
    }

    public static class Extensions
    {
        public static double ApplyRounding(this double value, int roundingType, int digits)
        {
            var amount = (decimal)value;
            var factor = (decimal)Math.Pow(10, digits);

            switch ((RoundingType)roundingType)
            {
                case RoundingType.RoundUp: amount = Math.Ceiling(amount * factor) / factor; break;
                case RoundingType.RoundDown: amount = Math.Floor(amount * factor) / factor; break;
                default: amount = Math.Round(amount, digits, MidpointRounding.AwayFromZero); break;
            }

            return (double)amount;
        }

#if NETFRAMEWORK
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            var list = source.ToList();

            return list.Skip(Math.Max(0, list.Count - count));
        }
#endif
    }
}
