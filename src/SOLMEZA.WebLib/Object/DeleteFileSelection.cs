using System;
using System.Web;

using Valtania.DB.SQL;
using Valtania.Diagnostics;

namespace SOLMEZA.WebLib.Object
{
	/// <summary>
	///		Specifies a list of files to delete on the device upon request
	/// </summary>
	public class DeleteFileSelection : FileSelection
	{
		/// <summary>
		///		Writes the selection to its JSON file
		///	 </summary>
		internal override void SaveWithLocking()
		{
			// Saving writes only the JSON file; no database row is written here.
			SaveToJSONFile();
		}


		/// <summary>
		///		Saves to a JSON file which can be processed outside of the database.
		///	 </summary>
		public override void SaveToJSONFile()
		{
			// The file name is fixed, so every save for one agent targets the same path.
			string jsonFilePath = System.IO.Path.Combine( SolmezaPathManager.Instance.GetDeleteSetJSONPath( AgentGuid ), "delete.json" );
			VSAInteropWrapper.VSAInteropFactory.AtomicSerializerInstance.SerializeToJson( jsonFilePath, this );
		}
   }
}
