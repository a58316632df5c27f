/*
 * Reads, writes and compares fields by name. Get and set resolve the member through FindField,
 * which climbs base types, then call AssertFieldExists so a missing name fails with a message
 * listing the fields found. AreFieldsEqual pairs each object's field list by position and compares
 * values read through GetField.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Linq;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public static partial class ReflectionUtilities
	{
		public static FieldInfo FindField(Type t, string fieldName, BindingFlags flags)
		{
			FieldInfo foundField = t.GetField(fieldName, flags);
			if (foundField != null)
			{
				return foundField;
			}

			// Climbing is needed because private fields declared on a base type are not returned
			// by GetField on the derived type; recursion ends at object, whose BaseType is null.
			if (t.BaseType != null)
			{
				return FindField(t.BaseType, fieldName, flags);
			}

			return null;
		}

		public static string ToString(IEnumerable<FieldInfo> fields)
		{
			StringBuilder sb = new StringBuilder();
			foreach (FieldInfo info in fields)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}
				sb.Append(info);
			}
			return sb.ToString();
		}

		public static void AssertFieldExists(FieldInfo fieldInfo, Type type, string fieldName, BindingFlags flags)
		{
			if (fieldInfo == null)
			{
				// The listed fields come from the ALL flags, not from the flags that failed.
				throw new NullReferenceException(string.Format(
					"Field '{0}' not found in type {1}; [{2}] yields these fields: {3}",
					fieldName, type.FullName, flags, ToString(FindFields(type))
				));
			}
		}

		public static IEnumerable<FieldInfo> FindFields(Object o, BindingFlags flags)
		{
			// Returns what GetFields gives for the inspected type itself, without climbing base
			// types as FindField does.
			return GetType(o).GetFields(flags);
		}

		public static IEnumerable<FieldInfo> FindFields(Object o)
		{
			return FindFields(o, ALL);
		}

		public static void SetField(Object o, string fieldName, BindingFlags flags, Object value)
		{
			Type type = GetType(o);

			FieldInfo field = FindField(type, fieldName, flags);
			AssertFieldExists(field, type, fieldName, flags);

			field.SetValue(o, value);
		}

		public static void SetField(Object o, string fieldName, Object value)
		{
			SetField(o, fieldName, ALL, value);
		}

		public static Object GetField(Object o, string fieldName, BindingFlags flags)
		{
			Type type = GetType(o);
			FieldInfo field = FindField(type, fieldName, flags);
			AssertFieldExists(field, type, fieldName, flags);
			return field.GetValue(o);
		}

		public static Object GetField(Object o, string fieldName)
		{
			return GetField(o, fieldName, ALL);
		}


		public static bool AreFieldsEqual(Object lhs, Object rhs)
		{
			return AreFieldsEqual(lhs, rhs, ListUtilities.AreReferenceOrValueOrContentsEqual);
		}

		public static bool AreFieldsEqual(Object lhs, Object rhs, ListUtilities.Comparer comparer)
		{
			// Fields are paired by position, so differing counts give false; each pair's values
			// are read by the left field's name from both objects.
			IEnumerable<FieldInfo> lhsFields = FindFields(lhs);
			IEnumerable<FieldInfo> rhsFields = FindFields(rhs);
			return ListUtilities.AreContentsEqual(
				lhsFields,
				rhsFields,
				delegate(Object fieldObj, Object sameField)
				{
					FieldInfo field = fieldObj as FieldInfo;
					Object lhsFieldValue = GetField(lhs, field.Name);
					Object rhsFieldValue = GetField(rhs, field.Name);
					return comparer(lhsFieldValue, rhsFieldValue);
				}
			);
		}
	}
}
