/*
 * Finds and invokes methods by name and by the runtime types of the arguments. CallMethod resolves
 * through FindMethod, which climbs base types, and throws MissingMethodException when nothing
 * matches. The CallStaticMethodIfTypeExists overloads first get a Type, either directly or through
 * FindType, and return null when it is missing.
 */
using System;
using System.Reflection;

namespace Pridavex.SB.VSAInterop.Utilities
{
	public static partial class ReflectionUtilities
	{
		public static MethodInfo FindMethod(Type t, string methodName, BindingFlags flags, params Object[] argsToCallWith)
		{
			// The signature comes from the arguments' runtime types, so CallMethod(o, "Add", 1, 2)
			// looks for Add(Int32, Int32).
			MethodInfo foundMethod = t.GetMethod(methodName, flags, null, GetTypeArray(argsToCallWith), null);
			if (foundMethod != null)
			{
				return foundMethod;
			}

			if (t.BaseType != null)
			{
				return FindMethod(t.BaseType, methodName, flags, argsToCallWith);
			}
			return null;
		}

		public static Object CallMethod(Object o, string methodName, BindingFlags flags, params Object[] args)
		{
			MethodInfo methodInfo = FindMethod(GetType(o), methodName, flags, args);
			if (methodInfo == null)
			{
				throw new MissingMethodException(GetType(o).FullName, methodName);
			}
			return methodInfo.Invoke(o, args);
		}

		public static Object CallMethod(Object o, string methodName, params Object[] args)
		{
			return CallMethod(o, methodName, ALL, args);
		}

		public static Object CallStaticMethodIfTypeExists(Type t, string methodName, BindingFlags flags, params Object[] args)
		{
			if (t == null)
			{
				return null;
			}
			// The Type itself is passed as the target; GetType returns it unchanged, so the lookup
			// uses t's own members.
			return CallMethod(t, methodName, flags, args);
		}
		public static Object CallStaticMethodIfTypeExists(Type t, string methodName, params Object[] args)
		{
			return CallStaticMethodIfTypeExists(t, methodName, ALL, args);
		}

		public static Object CallStaticMethodIfTypeExists(string assemblyQualifiedTypeName, string methodName, BindingFlags flags, params Object[] args)
		{
			Type type = FindType(assemblyQualifiedTypeName);
			return CallStaticMethodIfTypeExists(type, methodName, flags, args);
		}
		public static Object CallStaticMethodIfTypeExists(string assemblyQualifiedTypeName, string methodName, params Object[] args)
		{
			return CallStaticMethodIfTypeExists(assemblyQualifiedTypeName, methodName, ALL, args);
		}
	}
}
