/*
 * Provides a single shared factory, created by the static constructor. It builds objects by
 * deserializing JSON, or by setting Guid and calling Load.
 */
using System;

using Newtonsoft.Json;

using Pridavex.SB.VSAInterop.Admin;
using Pridavex.SB.VSAInterop.Log;
using Pridavex.SB.VSAInterop.KServer;
using Pridavex.SB.VSAInterop.Web;

using Pridavex.Utility.Globalization;

using Valtania.DB.SQL;
using Valtania.Diagnostics;

namespace SOLMEZA.WebLib
{
	public class SolmezaFactory
	{
		private SolmezaFactory()
		{
		}
		
		public static SolmezaFactory Instance { get; internal set; }
		static SolmezaFactory()
		{
			
			Instance = new SolmezaFactory();
		}
	
		public T Create<T>(string json) where T : new()
		{
			T obj = JsonConvert.DeserializeObject<T>(json);
			return obj;
		}
		
		public T Create<T>(Guid guid) where T : IFactoryObject, new()
		{
			T obj = new T { Guid = guid };
			obj.Load();

			return obj;
		}
		
		/// <summary>
		/// Only Profile lists are supported; any other T returns null.
		/// </summary>
		public T[] CreateList<T>(AdminInfo adminInfo)
		{
			if (typeof(T) == typeof(SOLMEZA.WebLib.Object.Profile))
			{
				return (T[])(object)SOLMEZA.WebLib.Object.Profile.GetProfileList(adminInfo);
			}
			return null;
		}
	}
}
