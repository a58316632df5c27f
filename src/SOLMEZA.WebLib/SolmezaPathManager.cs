namespace SOLMEZA.WebLib
{
	using System;
	using System.IO;
	using Pridavex.SB.VSAInterop.Web;

	/// <summary>
	/// Do not use directly, always use the SolmezaPathManager.Instance.
	/// It is public internal to support testing.
	/// Why use an interface and have an internal concrete classes?
	/// The Interface (ISolmezaPathManager) represents a contract that should not change.
	/// The Concrete Class (SolmezaPathManager) represents the implementation details
	/// which may change as often as needed.
	/// </summary>
	public class SolmezaPathManager : ISolmezaPathManager
	{
		/// <summary>
		/// This is cached after the first successful call, for the life of the instance.
		/// </summary>
		private string m_profileJSONPath;
		public static ISolmezaPathManager Instance { get; internal set; }

		static SolmezaPathManager()
		{
			Instance = new SolmezaPathManager();
		}

		internal SolmezaPathManager()
		{
		}

		public String GetProfileJSONPath()
		{
			try
			{
				// Once cached, the directory is not checked again, so if it is deleted later it is
				// not recreated.
				if (m_profileJSONPath == null)
				{
					// MapPath needs a current HTTP context on the first call.
					String profileJSONPath = HttpContextProvider.Context.Server.MapPath(
						"/ManagedFiles/VSAHiddenFiles/SOLMEZA/Profiles/");
					if (!Directory.Exists(profileJSONPath))
					{
						Directory.CreateDirectory(profileJSONPath);
					}
					m_profileJSONPath = profileJSONPath;
				}

				return m_profileJSONPath;
			}
			catch (Exception e)
			{
				throw new GetProfileJSONPathFailed("GetProfileJSONPath() Failed", e);
			}
		}

		internal String GetUserProfileSOLMEZAPath(String agentGuid)
		{
			try
			{
				String userProfilePath = VSAInteropWrapper.VSAInteropFactory.AgentPathInstance.GetUserProfilePath(agentGuid);
				// The SOLMEZA folder is not created here. CreateDirectory in the callers creates
				// it along with the subfolder.
				return System.IO.Path.Combine(userProfilePath, "SOLMEZA");
			}
			catch (Exception e)
			{
				throw new GetUserProfileSOLMEZAPathFailed("GetUserProfileSOLMEZAPath() Failed", e);
			}
		}

		public String GetRestoreSetJSONPath(String agentGuid)
		{
			try
			{
				String solmezaPath = GetUserProfileSOLMEZAPath(agentGuid);
				// This is not cached, unlike the profile path, so the directory is checked and
				// created on every call.
				String restoreSetPath = System.IO.Path.Combine(solmezaPath, "RestoreSet");

				if (!Directory.Exists(restoreSetPath))
				{
					Directory.CreateDirectory(restoreSetPath);
				}

				return restoreSetPath;
			}
			catch (Exception e)
			{
				throw new GetRestoreSetJSONPathFailed("GetRestoreSetJSONPath() Failed", e);
			}
		}

		public String GetDeleteSetJSONPath(String agentGuid)
		{
			try
			{
				String profilePath = GetUserProfileSOLMEZAPath(agentGuid);
				String deleteSetPath = System.IO.Path.Combine(profilePath, "DeleteSet");

				if (!Directory.Exists(deleteSetPath))
				{
					Directory.CreateDirectory(deleteSetPath);
				}

				return deleteSetPath;
			}
			catch (Exception e)
			{
				throw new GetDeleteSetJSONPathFailed("GetDeleteSetJSONPath() Failed", e);
			}
		}
	}
}
