/*
 * Sorts a list in place by a named public instance property, matched case-insensitively, using a
 * culture-aware Comparer; a null key or an unknown property leaves the list unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public static partial class ReflectionUtilities
	{
		public static void Sort<T>(List<T> items, string key)
		{
			if (key == null)
			{
				return;
			}

			var c = new Comparer(CultureInfo.CurrentCulture);

			var property = FindProperty(typeof(T), key, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
			if (property == null)
			{
				return;
			}

			object[] index = new object[0];
			items.Sort(
				delegate(T l, T r)
				{
				    object lValue = property.GetValue(l, index);
					object rValue = property.GetValue(r, index);
                    // When neither value is IComparable, both are compared by their ToString text;
                    // nulls stay null, and Comparer orders them first.
                    if (!(lValue is IComparable) && !(rValue is IComparable))
                    {
                        lValue = lValue != null ? lValue.ToString() : null;
                        rValue = rValue != null ? rValue.ToString() : null;
                    }
					return c.Compare(lValue, rValue);
				});
		}
	}
}
