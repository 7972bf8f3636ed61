using System;

public static class DateTimeExtensions
{
	static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Time left until a future date ("2d 5h", "3h 12m", "4m 30s", "12s"),
	/// or time gone since a past one ("5 minutes ago", "2 days ago").
	/// </summary>
	public static string ToRelativeDateString(this DateTime date)
	{
		TimeSpan span = date.ToUniversalTime() - DateTime.UtcNow;

		if (span.Ticks >= 0) {
			if (span.TotalDays >= 1)
				return string.Format("{0}d {1}h", span.Days, span.Hours);
			if (span.TotalHours >= 1)
				return string.Format("{0}h {1}m", span.Hours, span.Minutes);
			if (span.TotalMinutes >= 1)
				return string.Format("{0}m {1}s", span.Minutes, span.Seconds);
			return string.Format("{0}s", span.Seconds);
		}

		span = span.Negate();
		if (span.TotalMinutes < 1)
			return "just now";
		if (span.TotalHours < 1)
			return Ago(span.Minutes, "minute");
		if (span.TotalDays < 1)
			return Ago(span.Hours, "hour");
		return Ago((int)span.TotalDays, "day");
	}

	static string Ago(int count, string unit)
	{
		return string.Format("{0} {1}{2} ago", count, unit, count == 1 ? "" : "s");
	}

	/// <summary>
	/// Seconds since 1970-01-01 UTC to a UTC date.
	/// </summary>
	public static DateTime ToDateTimeFromEpoch(this long seconds)
	{
		return Epoch.AddSeconds(seconds);
	}
}
