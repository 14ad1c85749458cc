/*
 * Wraps a DateTime so it can be built from free text, a bare year or a numeric tick count,
 * returning null instead of throwing when the input gives no date. Implicit conversions let it
 * stand in for DateTime in both directions, and the remaining members read ticks, the year or
 * formatted text from the wrapped value.
 */
using System;


namespace TorleNo {
    [Serializable]
    public class DateTimeEx {
        DateTime DatetimeValue;
        public const string ModestRDateTimeFormatws = "yyyy-MM-dd HH:mm:ss";
        public const string ModestRDateTimeFormat = "yyyy-MM-dd HH:mm";
        public const string ModestRDateTimeMask = "0000-00-00 00:00";

        public DateTimeEx(DateTime d) {
            DatetimeValue = d;
        }


        public static DateTimeEx FromString(string d) {
            if (string.IsNullOrWhiteSpace(d))
                return null;
            else {
                DateTime temp;
                if (DateTime.TryParse(d, out temp))
                    return new DateTimeEx(DateTime.Parse(d));
                else {
                    int n;
                    // An integer string from 1900 to 100 years past the current year becomes
                    // January 1 of that year, so "1987" gives 1987-01-01; other integers fall
                    // through to null.
                    if (int.TryParse(d, out n)) { // is a year
                        if (n >= 1900 && n <= (DateTime.Now.Year + 100))
                            return new DateTimeEx(new DateTime(n,1, 1));
                    }
                }
                return null;
            }
        }
        public static DateTimeEx FromTicks(decimal ticks) {
            try {
                // The cast drops fractional ticks, and the catch turns any throw from the cast or
                // from an out-of-range tick count into null.
                return new DateTimeEx(new DateTime((long)ticks));
            } catch {
                return null;
            }
        }
        public static DateTimeEx FromTicks(double ticks) {
            try {
                return new DateTimeEx(new DateTime((long)ticks));
            } catch {
                return null;
            }
        }
        public long Ticks() {
            return DatetimeValue.Ticks;
        }

        public long Ticks(DateTimeKind kind) {
            // Only Utc converts; Local and Unspecified both return the stored ticks unchanged.
            if (kind == DateTimeKind.Utc)
                return DatetimeValue.ToUniversalTime().Ticks;
            else
                return DatetimeValue.Ticks;
        }
        public static implicit operator DateTime(DateTimeEx d) {
            return d.DatetimeValue;
        }
        public static implicit operator DateTimeEx(DateTime d) {
            return new DateTimeEx(d);
        }

        public override string ToString() {
            return DatetimeValue.ToString();
        }
        public string ToString(string f) {
            return DatetimeValue.ToString(f);
        }

        public int Year {
            get { return DatetimeValue.Year; }
        }

        public static long RoundTicksToSecond(long ticks) {
            DateTime t = new DateTime(ticks);
            // Rebuilding from the date and time parts drops the sub-second part, so 12:00:05.900
            // becomes 12:00:05.
            DateTime d = new DateTime(t.Year,t.Month,t.Day,t.Hour,t.Minute,t.Second);
            return d.Ticks;
        }
    }
}
