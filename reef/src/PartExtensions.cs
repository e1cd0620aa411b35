/*
 * Extension that joins two point lists by copying the first into a fresh list and appending the
 * second, so order is kept.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Small helpers shared across the game.</summary>
internal static class PartExtensions
{
	/// <summary>Everything in <paramref name="a"/> followed by everything in <paramref name="b"/>, without touching either.</summary>
	public static List<Vector2> Concat(this List<Vector2> a, List<Vector2> b)
	{
		var list = new List<Vector2>(a);
		list.AddRange(b);

		return list;
	}
}
