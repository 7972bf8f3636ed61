using System;
using System.Collections.Generic;

public static class RandomUtilities
{
	/// <summary>
	/// Picks one element at random, all elements alike.
	/// </summary>
	public static T Random<T>(this IList<T> list)
	{
		return list[UnityEngine.Random.Range(0, list.Count)];
	}

	/// <summary>
	/// Picks one element at random, each one as likely as its weight; a weight of 0 is never picked.
	/// </summary>
	public static T Random<T>(this IList<T> list, Func<T, int> weight)
	{
		int total = 0;
		foreach (T item in list) {
			total += Math.Max(0, weight(item));
		}
		int pick = UnityEngine.Random.Range(0, total);
		foreach (T item in list) {
			int w = Math.Max(0, weight(item));
			if (pick < w) {
				return item;
			}
			pick -= w;
		}
		return default(T);
	}
}
