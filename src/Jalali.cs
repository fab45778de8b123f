/*
 * Converts between Jalali calendar dates and DateTime through a shared PersianCalendar, accepting
 * Persian and Arabic-Indic digits in input.
 */
using System.Globalization;

namespace IxvoZo;

public static class Jalali
{
    private static readonly PersianCalendar Pc = new();

    public static DateTime Parse(string s)
    {
        var p = s.Trim().Replace('-', '/').Split('/');
        if (p.Length != 3) throw new AgentError("تاریخ نامعتبر: " + s);
        try
        {
            var y = int.Parse(Digits(p[0]));
            var m = int.Parse(Digits(p[1]));
            var d = int.Parse(Digits(p[2]));
            // Years below 1700 are read as Jalali and others as Gregorian, so "1402/01/01" goes
            // through PersianCalendar, while "2023-03-21" is built directly.
            return y < 1700 ? Pc.ToDateTime(y, m, d, 0, 0, 0, 0) : new DateTime(y, m, d);
        }
        catch { throw new AgentError("تاریخ نامعتبر: " + s); }
    }

    public static string ToJalali(DateTime d) => $"{Pc.GetYear(d):0000}/{Pc.GetMonth(d):00}/{Pc.GetDayOfMonth(d):00}";

    /// <summary>
    /// To is the last day of year jy: one day before the first day of jy+1.
    /// </summary>
    public static (DateTime From, DateTime To) YearBounds(int jy) =>
        (Pc.ToDateTime(jy, 1, 1, 0, 0, 0, 0), Pc.ToDateTime(jy + 1, 1, 1, 0, 0, 0, 0).AddDays(-1));

    private static string Digits(string s)
    {
        // ارقام فارسی/عربی
        var a = s.Trim().ToCharArray();
        for (int i = 0; i < a.Length; i++)
        {
            // Each digit is mapped by its offset from that script's zero.
            if (a[i] >= '۰' && a[i] <= '۹') a[i] = (char)('0' + (a[i] - '۰'));
            else if (a[i] >= '٠' && a[i] <= '٩') a[i] = (char)('0' + (a[i] - '٠'));
        }
        return new string(a);
    }
}
