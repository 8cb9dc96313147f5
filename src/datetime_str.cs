/*
 * Formats DateTime values as text with milliseconds, or in a shorter two-digit-year form; a boxed
 * non-DateTime value yields null.
 */
using System;

public static class datetime_str
{
	public static String t_str(this object t)
	{
		if (t is DateTime)
		{
			return ((DateTime)t).ToString("yyyy-MM-dd HH:mm:ss.fff");
		}
		return null;
	}
	public static String t_str(this DateTime t)
	{
		return t.ToString("yyyy-MM-dd HH:mm:ss.fff");
	}
	public static String t_str_short(this DateTime t)
	{
		return t.ToString("yy-MM-dd HH:mm:ss");
	}

}
