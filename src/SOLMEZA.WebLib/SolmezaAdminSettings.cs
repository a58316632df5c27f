namespace SOLMEZA.WebLib
{
	using Pridavex.SB.VSAInterop.Admin;
	using Pridavex.SB.VSAInterop.Web;
	using Valtania.DB.SQL;
	using Pridavex.Utility;
	using System;
	using System.Data;

    /// <summary>
    /// Represents all the Solmeza (value added feature) 
    /// settings specific to a user (admin).
    /// </summary>
    public class SolmezaAdminSettings
    {
		#region Properties

		/// <summary>
		/// 24 with scale 'h' converts to 1440 minutes in ConvertTimeFilter.
		/// </summary>
		public const Int32 DefaultStatusTimeValue = 24; // hours
		public const Char DefaultStatusTimeScale = 'h'; // in hours

		/// <summary>
		/// Use as a key when storing / retrieving instances of SolmezaAdminSettings.
		/// </summary>
		internal const String c_requestStorageKey = "LoggedInSolmezaAdminSettings";

		/// <summary>
		/// The primary ID for an admin;
		/// </summary>
		public virtual Int32 AdminId { get; set; }

		/// <summary>
		/// The range of time in which to search for against all the status.  For example, 
		/// with a value of 24/h the search would look only as far back as 24 hours from the current time.  
		/// </summary>
		public virtual Int32 StatusTimeValue { get; set; }

		/// <summary>
		/// The unit of time: 'h' for Hours, 'd' for Days, and 'n' for Minutes.
		/// </summary>
		public virtual Char StatusTimeScale { get; set; }
		#endregion

		#region Methods
		#region GetTimeFilterFromRequest()

		/// <summary>
		/// Gets the time filter based on values passed on the request if avaiable, otherwise 
		/// it uses the value stored in the database.
		/// </summary>
		/// <returns>The time filter based on values passed on the request / database.</returns>
		public static Int32 GetTimeFilterFromRequest()
		{
			// Each request value overrides the stored setting on its own. timeValue=3 with a
			// stored scale of 'd' gives 4320 minutes.
			try
			{
				String requestedTimeValue = HttpContextProvider.Context.Request["timeValue"];
				String requestedTimeScale = HttpContextProvider.Context.Request["timeScale"];

				SolmezaAdminSettings existingSettings = GetLoggedInSolmezaAdminSettings();

				int time = existingSettings.StatusTimeValue; // all we need to do is set the default value.
					
				if (!String.IsNullOrEmpty(requestedTimeValue))
				{
					// A non-numeric value throws here and arrives wrapped in
					// GetTimeFilterFromRequestError.
					time = Convert.ToInt32(requestedTimeValue);
				}

				char scaleType = existingSettings.StatusTimeScale; // all we need to do is set the default value.
				if (!String.IsNullOrEmpty(requestedTimeScale))
				{
					// Convert.ToChar needs a string of exactly one character; anything longer
					// throws.
					scaleType = Convert.ToChar(requestedTimeScale);
				}

				// An unknown scale throws inside ConvertTimeFilter and is wrapped twice.
				return ConvertTimeFilter(time, scaleType);
			}
			catch (Exception e)
			{
				throw new GetTimeFilterFromRequestError("GetTimeFilterFromRequest() Failed", e);
			}
		}
		#endregion

        #region ConvertTimeFilter()

        /// <summary>
        /// Converts a specified number of time, #, of the type specified by the char,  
		/// 'h' for Hour, 'd' for day, 'n' for minutes, into a common representation of minutes.
        /// </summary>
        /// <returns>The time filter in minutes.</returns>
        public static Int32 ConvertTimeFilter(Int32 timeValue, Char timeScale)
        {
			try
			{
				// Only lowercase 'h', 'd' and 'n' are accepted. For example, 2 with 'd' gives
				// 2880. Values above 1,491,308 days or 35,791,394 hours exceed the Int32 range.
				switch (timeScale)
				{
                    case 'h':
						return timeValue * 60;
                    case 'd':
						return timeValue * 60 * 24;
                    case 'n':
						return timeValue;
					default:
						// This is thrown inside the try, so callers see ConvertTimeFilterError
						// with this as the inner exception.
						throw new ArgumentException("Invalid Time Scale: " + timeScale);
				}
			}
			catch (Exception e)
			{
				throw new ConvertTimeFilterError("ConvertTimeFilter() Failed", e);
			}
		}
        #endregion

		#region Save()

		public void Save()
		{
			try
			{
				// Upsert keyed on adminId, giving one settings row per admin.
				const String SQL =
						@"	IF EXISTS (SELECT 'X' FROM solmezaAdminSettings WHERE adminId = @adminId)
									UPDATE solmezaAdminSettings
									SET
										statusTimeValue = @statusTimeValue,
										statusTimeScale = @statusTimeScale
									WHERE adminId = @adminId
								ELSE
									INSERT INTO solmezaAdminSettings
									( adminId,  statusTimeValue,  statusTimeScale)
									VALUES
									(@adminId, @statusTimeValue, @statusTimeScale)";

				// The scale is stored as a one-character string, and Load reads it back with
				// Convert.ToChar.
				SQLClientExecute.NonQueryOperation(
						SQL,
						new SQLParams
						{
							{ "adminId", AdminId },
							{ "statusTimeValue", StatusTimeValue },
							{ "statusTimeScale", StatusTimeScale.ToString() }
						});
			}
			catch (SQLClientExecuteException e)
			{
				throw new SolmezaAdminSettingsSaveError("Save() Failed", e);
			}
			catch (Exception e)
			{
				throw new SolmezaAdminSettingsSaveError("Save() Failed", e);
			}
		}
		#endregion

		#region GetLoggedInSolmezaAdminSettings()

		public static SolmezaAdminSettings GetLoggedInSolmezaAdminSettings()
		{
			// Settings are cached per request under c_requestStorageKey, so the database is read
			// at most once per request. The same instance is shared, and changes to it are seen by
			// later callers in that request.
			SolmezaAdminSettings loggedInSolmezaAdminSettings = (SolmezaAdminSettings) RequestStorage.GetItem(c_requestStorageKey);

			if (loggedInSolmezaAdminSettings == null)
			{
				loggedInSolmezaAdminSettings = Load(AdminInfo.GetLoggedInAdminInfo().ID);
				// Load never returns null, so after the first call the cache always holds an
				// instance.
				RequestStorage.SetItem(c_requestStorageKey, loggedInSolmezaAdminSettings);
			}

			return loggedInSolmezaAdminSettings;
		}
		#endregion

		#region Load()

		public static SolmezaAdminSettings Load(Int32 adminId)
		{
			try
			{
				// ISNULL covers a row that exists with null columns. A missing row is handled
				// below.
				const String SQL =
						@"	SELECT 
										ISNULL(statusTimeValue, @defaultStatusTimeValue) AS statusTimeValue,
										ISNULL(statusTimeScale, @defaultStatusTimeScale) AS statusTimeScale
									FROM solmezaAdminSettings
									WHERE adminId = @adminId";

				DataTable dt = SQLClientExecute.FillOperation(
						SQL,
						new SQLParams
						{
							{ "adminId",			adminId},
							{ "defaultStatusTimeValue", DefaultStatusTimeValue },
							{ "defaultStatusTimeScale", DefaultStatusTimeScale.ToString() }
						});

				// With no row, defaults are returned and nothing is written until Save is called.
				if (dt.Rows.Count == 0)
				{
					return new SolmezaAdminSettings
					{
						AdminId = adminId,
						StatusTimeValue = DefaultStatusTimeValue,
						StatusTimeScale = DefaultStatusTimeScale
					};
				}
				else
				{
					DataRow dr = dt.Rows[0];

					// Convert.ToChar on the stored string requires exactly one character.
					return new SolmezaAdminSettings
					{
						AdminId = adminId,
						StatusTimeValue = Convert.ToInt32(dr["statusTimeValue"]),
						StatusTimeScale = Convert.ToChar(dr["statusTimeScale"])
					};
				}
			}
			catch (Exception e)
			{
				throw new SolmezaAdminSettingsLoadError("Load() Failed", e);
			}
		}
		#endregion
		#endregion
	}
}
