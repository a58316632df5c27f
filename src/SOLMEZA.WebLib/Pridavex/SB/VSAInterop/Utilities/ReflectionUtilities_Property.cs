/*
 * Reads, writes and compares properties by name. Lookups go through FindProperty, which climbs
 * base types, and AssertPropertyExists, which turns a missing name into an exception listing the
 * properties the flags return. ArePropertiesEqual pairs two objects' property lists by position
 * and hands each property to a PropertyComparer, which is DefaultPropertyComparer unless one is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Linq;
using Pridavex.SB.VSAInterop.Utilities;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public static partial class ReflectionUtilities
	{

		public static string ToString(IEnumerable<PropertyInfo> properties)
		{
			StringBuilder sb = new StringBuilder();
			foreach (PropertyInfo info in properties)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}
				sb.Append(info);
			}
			return sb.ToString();
		}

		public static PropertyInfo FindProperty(Type t, string propertyName, BindingFlags flags)
		{
			// Type.GetProperty throws AmbiguousMatchException when several properties share the
			// name, such as overloaded indexers.
			PropertyInfo found = t.GetProperty(propertyName, flags);
			if (found != null)
			{
				return found;
			}

			if (t.BaseType != null)
			{
				// Climbs so private properties declared on base types are found; ends at object,
				// whose BaseType is null.
				return FindProperty(t.BaseType, propertyName, flags);
			}

			return null;
		}

		public static void AssertPropertyExists(PropertyInfo propInfo, Type type, string propertyName, BindingFlags flags)
		{
			if (propInfo == null)
			{
				throw new NullReferenceException(string.Format(
					"Property '{0}' not found in type {1}; [{2}] yields these properties: {3}",
					propertyName, type.FullName, flags, ToString(FindProperties(type, flags))
				));
			}
		}

		public static IEnumerable<PropertyInfo> FindProperties(Object o, BindingFlags flags)
		{
			return GetType(o).GetProperties(flags);
		}

		public static IEnumerable<PropertyInfo> FindProperties(Object o)
		{
			return FindProperties(o, ALL);
		}

		public delegate bool PropertyComparer(PropertyInfo prop, Object lhs, Object rhs, params Object[] indices);

		public static Object GetProperty(Object o, string propertyName, BindingFlags flags, params Object[] indices)
		{
			PropertyInfo property = FindProperty(GetType(o), propertyName, flags);
			AssertPropertyExists(property, GetType(o), propertyName, flags);

			return property.GetValue(o, indices);
		}

		public static Object GetProperty(Object o, string propertyName, params Object[] indices)
		{
			return GetProperty(o, propertyName, ALL, indices);
		}

		public static T GetProperty<T>(Object o, string propertyName, BindingFlags flags, params Object[] indices)
		{
			Object value = GetProperty(o, propertyName, flags, indices);
			// A wrong type never throws here: a null value or one not assignable to T gives
			// default(T), so an int property read as string gives null, and read as long gives 0.
			if (value == null)
			{
				return default(T);
			}
			Type type = value.GetType();

			bool typeMatches = typeof(T).IsAssignableFrom(type);
			if (!typeMatches)
			{
				return default(T);
			}
			return (T)value;
		}

		public static T GetProperty<T>(Object o, string propertyName, params Object[] indices)
		{
			return GetProperty<T>(o, propertyName, ALL, indices);
		}

		public static void SetProperty(Object o, string propertyName, BindingFlags flags, Object value, params Object[] indices)
		{
			PropertyInfo property = FindProperty(GetType(o), propertyName, flags);
			AssertPropertyExists(property, GetType(o), propertyName, flags);

			// The indices must match the property's index parameters; pass none for ordinary
			// properties.
			property.SetValue(o, value, indices);
		}

		public static void SetProperty(Object o, string propertyName, Object value, params Object[] indices)
		{
			SetProperty(o, propertyName, ALL, value, indices);
		}

		public static bool ArePropertiesEqual(Object lhs, Object rhs)
		{
			return ArePropertiesEqual(lhs, rhs, DefaultPropertyComparer);
		}

		public static bool DefaultPropertyComparer(PropertyInfo prop, Object lhs, Object rhs, params Object[] indices)
		{
			if (prop == null)
			{
				throw new ArgumentNullException("prop");
			}

			// For some reason, we get non-supported exceptions without these checks
			if (prop.GetIndexParameters().Length != indices.Length)
			{
				// A property whose index parameter count differs from the supplied indices yields
				// false before GetValue is reached; with no indices, any indexer compares unequal.
				return false;
			}

			// ReSharper disable PossibleNullReferenceException
			Object lhsProp = prop.GetValue(lhs, indices);
			Object rhsProp = prop.GetValue(rhs, indices);
			// ReSharper restore PossibleNullReferenceException

			bool nameEqual = ListUtilities.AreReferenceOrValueOrContentsEqual(lhsProp, rhsProp);
			// When the shared comparer fails, the left value's own Equals gets a final say.
			if (!nameEqual && lhsProp != null)
			{
				nameEqual = lhsProp.Equals(rhsProp);
			}
			return nameEqual;
		}

		public static bool ArePropertiesEqual(Object lhs, Object rhs, PropertyComparer comparer)
		{
			if (lhs == null && rhs == null)
			{
				return true;
			}

			if (lhs == null && rhs != null)
			{
				return false;
			}

			if (lhs != null && rhs == null)
			{
				return false;
			}

			// Both lists come from the ALL flags: public and non-public, instance and static.
			IEnumerable<PropertyInfo> lhsProperties = FindProperties(lhs);
			IEnumerable<PropertyInfo> rhsProperties = FindProperties(rhs);

			return ListUtilities.AreContentsEqual(lhsProperties,
				rhsProperties,
				(propObj, sameProp) =>
				{
					PropertyInfo prop = propObj as PropertyInfo;
					// No indices are passed, and the property from the left list is read from both
					// objects.
					return comparer(prop, lhs, rhs);
				}
			);
		}
	}
}
