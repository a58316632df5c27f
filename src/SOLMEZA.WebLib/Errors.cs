/*
 * Defines the module's exception hierarchy. Every error derives from BaseError, so a single catch
 * of BaseError handles all of them, while each type still names the step that failed. Most types
 * take a message and the underlying exception, which is kept in InnerException.
 */
using System;

namespace SOLMEZA.WebLib
{
	/// <summary>
	///		Base of the module's errors; each names the operation that failed and keeps its cause
	/// </summary>
	public class BaseError : Exception
	{
		/// <summary>
		/// Used by subclasses that have no underlying exception to keep; InnerException stays null.
		/// </summary>
		public BaseError( string message ) : base( message ) { }
		/// <summary>
		/// Keeps the causing exception, so its type and stack trace can still be reached through
		/// InnerException when this error is logged or rethrown.
		/// </summary>
		public BaseError( string message, Exception innerException ) : base( message, innerException ) { }
	}

	/// <summary>
	/// The only subclass that offers both constructors, so it can be raised on its own or wrapping
	/// a cause.
	/// </summary>
	public class GetStatusPieDetailsError : BaseError { public GetStatusPieDetailsError( string message ) : base( message ) { } public GetStatusPieDetailsError( string message, Exception innerException ) : base( message, innerException ) { } }
	/// <summary>
	/// This type and the next can only be created without a cause, so neither can wrap another
	/// exception.
	/// </summary>
	public class LoadFileSelectionError : BaseError { public LoadFileSelectionError( string message ) : base( message ) { } }
	public class NotifierParamsError : BaseError { public NotifierParamsError( string message ) : base( message ) { } }
	/// <summary>
	/// From here on, each type has only the message-and-cause constructor, so each is meant to be
	/// thrown after catching an exception. Passing null as the cause compiles but leaves
	/// InnerException null.
	/// </summary>
	public class ConvertTimeFilterError : BaseError { public ConvertTimeFilterError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class DeleteFileSelectionRuleError : BaseError { public DeleteFileSelectionRuleError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class DeleteProfileError : BaseError { public DeleteProfileError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class DeleteProfileRuleError : BaseError { public DeleteProfileRuleError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class FileSelectionRuleCtorError : BaseError { public FileSelectionRuleCtorError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class FurtherFilterTableError : BaseError { public FurtherFilterTableError( string message, Exception innerException ) : base( message, innerException ) { } }
	/// <summary>
	/// The types whose names end in Failed rather than Error still derive from BaseError and behave
	/// the same way.
	/// </summary>
	public class GetDeleteSetJSONPathFailed : BaseError { public GetDeleteSetJSONPathFailed( string message, Exception innerException ) : base( message, innerException ) { } }
	public class GetProfileJSONPathFailed : BaseError { public GetProfileJSONPathFailed( string message, Exception innerException ) : base( message, innerException ) { } }
	public class GetRestoreSetJSONPathFailed : BaseError { public GetRestoreSetJSONPathFailed( string message, Exception innerException ) : base( message, innerException ) { } }
	public class GetTimeFilterFromRequestError : BaseError { public GetTimeFilterFromRequestError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class GetUserProfileSOLMEZAPathFailed : BaseError { public GetUserProfileSOLMEZAPathFailed( string message, Exception innerException ) : base( message, innerException ) { } }
	public class LoadPieDataError : BaseError { public LoadPieDataError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class LoadProfileError : BaseError { public LoadProfileError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class LoadRulesForFileSelectionError : BaseError { public LoadRulesForFileSelectionError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class LoadRulesForProfileError : BaseError { public LoadRulesForProfileError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class ModifyDataError : BaseError { public ModifyDataError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class ProfileRuleCtorError : BaseError { public ProfileRuleCtorError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class RenameProfileError : BaseError { public RenameProfileError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class RestoreError : BaseError { public RestoreError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class SaveFileSelectionRuleError : BaseError { public SaveFileSelectionRuleError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class SaveProfileError : BaseError { public SaveProfileError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class SaveProfileRuleError : BaseError { public SaveProfileRuleError( string message, Exception innerException ) : base( message, innerException ) { } }
	/// <summary>
	/// Load and save failures of the admin settings are separate types, so a caller can tell them
	/// apart by type alone.
	/// </summary>
	public class SolmezaAdminSettingsLoadError : BaseError { public SolmezaAdminSettingsLoadError( string message, Exception innerException ) : base( message, innerException ) { } }
	public class SolmezaAdminSettingsSaveError : BaseError { public SolmezaAdminSettingsSaveError( string message, Exception innerException ) : base( message, innerException ) { } }
	/// <summary>
	/// This type also derives from BaseError, so catching BaseError also catches failures to
	/// contact the billing server.
	/// </summary>
	public class UnableToContactBillingServer : BaseError { public UnableToContactBillingServer( string message, Exception innerException ) : base( message, innerException ) { } }
}
