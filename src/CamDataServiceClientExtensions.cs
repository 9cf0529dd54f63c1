using System;
using IXVANOR.Mapping.Tool.DataContracts.Filters;

namespace IXVANOR.Cam.DataService.ValteRia
{
    internal static class CamDataServiceClientExtensions
    {
        /// <summary>
        /// "The internal start date of the internal time stamp of the GlobalLine is 01.01.1970   00:00:00"
        /// </summary>
        private static readonly DateTime _timestampStartDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts the date time to a seconds based timestamp.
        /// </summary>
        /// <param name="d">The date time to convert.</param>
        /// <returns></returns>
        public static int ToIxvanorTimestamp(this DateTime d)
        {
            // The Kind of d is ignored, so a local time is counted as if it were UTC. Fractions
            // round to the nearest second, with halves going to the even one. Values outside the
            // Int32 range throw OverflowException. Example: 1970-01-02 00:00:00 gives 86400.
            return Convert.ToInt32(d.Subtract(_timestampStartDate).TotalSeconds);
        }

        /// <summary>
        /// Converts the seconds in to a normal date time structure
        /// </summary>
        /// <param name="seconds">The seconds beginning from 01.01.1970 00:00:00</param>
        /// <returns>The converted date time.</returns>
        public static DateTime FromIxvanorTimestamp(this int seconds)
        {
            // The result has Kind Utc, and negative seconds give dates before 1970. Example: 86400
            // gives 1970-01-02 00:00:00 UTC.
            return _timestampStartDate.AddSeconds(seconds);
        }

        /// <summary>
        /// Maps a comparison to its operator text. NotLessThan is "&gt;=" and NotGreaterThan is
        /// "&lt;=". Any other value throws NotSupportedException.
        /// </summary>
        public static string ToSign(this CompareExpression expression)
        {
            switch (expression)
            {
                case CompareExpression.Equal:
                    return "==";
                case CompareExpression.NotEqual:
                    return "!=";
                case CompareExpression.Greater:
                    return ">";
                case CompareExpression.NotLessThan:
                    return ">=";
                case CompareExpression.Less:
                    return "<";
                case CompareExpression.NotGreaterThan:
                    return "<=";
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
