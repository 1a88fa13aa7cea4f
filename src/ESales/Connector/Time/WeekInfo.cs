/*
 * Pairs a CalendarWeekRule with a first day of the week and finds the date of a given week and
 * weekday under those rules. ISO8601 and Local build a new instance on every access, and Local
 * reads the current culture at that moment.
 */
using System;
using System.Globalization;

namespace Valnovo.ESales.Connector.Time
{

    public class WeekInfo
    {

        public static WeekInfo ISO8601
        {
            get { return new WeekInfo(CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);}
        }

        public static WeekInfo Local
        {
            get
            {
                DateTimeFormatInfo info = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
                return new WeekInfo(info.CalendarWeekRule, info.FirstDayOfWeek);
            }
        }

    private readonly CalendarWeekRule _rule;
    private readonly DayOfWeek _firstDayOfWeek;

    public WeekInfo(CalendarWeekRule rule, DayOfWeek firstDayOfWeek)
    {
      _rule = rule;
      _firstDayOfWeek = firstDayOfWeek;
    }
    
    public CalendarWeekRule CalendarWeekRule
    {
        get { return _rule; }
    }

    public DayOfWeek FirstDayOfWeek
    {
        get { return _firstDayOfWeek; }
    }

    internal DateTime UtcDateTime(int year, int week, DayOfWeek day)
    {
        Calendar cal = new GregorianCalendar();
        DateTime date = new DateTime(year, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
        // Steps from January 1 to the first day of week 2, then counts whole weeks from there. For
        // ISO 2014 it stops at Monday, January 6, so week 5 lands on January 27 and week 1 on
        // December 30, 2013.
        while (cal.GetWeekOfYear(date, CalendarWeekRule, FirstDayOfWeek) != 2)
        {
            date = date.AddDays(1);
        }
      
        date = date.AddDays(7 * (week - 2));

        // The anchor found above is the first day of a week, so this moves forward zero to six
        // days to reach the wanted weekday.
        while (day != date.DayOfWeek)
        {
            date = date.AddDays(1);
        }
 
        return date;
    }
}
}
