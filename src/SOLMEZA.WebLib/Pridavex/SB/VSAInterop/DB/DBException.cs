/*
 * An exception type that carries a message and wraps its causing exception.
 */
using System;

namespace Pridavex.SB.VSAInterop.DB
{
	public class DBException : Exception
	{
		public DBException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
