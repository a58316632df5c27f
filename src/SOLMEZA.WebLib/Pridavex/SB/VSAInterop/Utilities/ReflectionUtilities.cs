/*
 * Shared reflection helpers for the partial class. They provide a broad binding-flag set, treat a
 * Type or an instance alike, and supply FindType, which resolves a type name by probing assemblies
 * named after its dotted prefixes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public static partial class ReflectionUtilities
	{
		/// <summary>
		/// Includes IgnoreCase, so every lookup using these defaults matches member names
		/// case-insensitively.
		/// </summary>
		public static BindingFlags ALL = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
		
		private static Type GetType(Object o)
		{
			if (o is Type)
			{
				return o as Type;
			}
			else
			{
				return o.GetType();
			}
		}

		public static Type[] GetTypeArray(params Object[] objects)
		{
			Converter<Object, Type> converter = delegate(Object o)
			{
				return o.GetType();
			};
			return new List<object>(objects).ConvertAll(converter).ToArray();
		}

		public static Type FindType(string assemblyQualifiedName)
		{
			Type found = Type.GetType(assemblyQualifiedName, false, true);
			if (found != null)
			{
				return found;
			}

			// Tries ever shorter prefixes as assembly names: A.B.C.Widget probes A.B.C, then A.B,
			// then A. Assemblies that are not found are skipped, and null is returned if none
			// holds the type.
			List<string> nameParts = new List<string>(assemblyQualifiedName.Split('.'));
			while (nameParts.Count > 1)
			{
				nameParts.RemoveAt(nameParts.Count - 1);
				string assemblyName = ListUtilities.Join(".", nameParts);
				try
				{
					Assembly assembly = Assembly.Load(assemblyName);
					found = assembly.GetType(assemblyQualifiedName, false, true);
					if (found != null)
					{
						return found;
					}
				}
				catch (FileNotFoundException)
				{
				}
			}

			return found;
		}
	}
}
