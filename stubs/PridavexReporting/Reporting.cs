// Stand-in for the VSA reporting framework (Pridavex.Reporting.Common[.StandardReports]): the add/edit
// dialog base class the engine drives, and the time-range helper. Written from the calls of AddEditWebDialogs only.
namespace Pridavex.Reporting.Common
{
    using System.Linq;
    using System.Reflection;
    using Pridavex.AppFoundation.Common;
    using Pridavex.AppFoundation.Presentation;
    using Pridavex.Model.Interaction;

    public class AddEditDialog
    {
        public AddEditModeType Mode { get; set; }
        public DataRecord RootDataRecord { get; } = new DataRecord();
        public ViewControls Controls { get; } = new ViewControls();
        public NamedList<MetaObjectType> MetaObjects { get; } = new NamedList<MetaObjectType>();

        public KS_RESPONSE_CODES ResponseCode { get; private set; }

        protected void SetInteractionResponse(KS_RESPONSE_CODES code, bool refreshData, bool refreshControls)
        {
            ResponseCode = code;
        }

        protected virtual void Dialog_Start()
        {
            SetInteractionResponse(KS_RESPONSE_CODES.Success, false, false);
        }

        protected virtual bool ValidateReportParameters()
        {
            SetInteractionResponse(KS_RESPONSE_CODES.Success, false, false);
            return true;
        }

        // The engine's calls: open the dialog, validate it on save, pass a form action to its handler.
        public void Start()
        {
            Dialog_Start();
        }

        public bool Validate()
        {
            foreach (DataField field in RootDataRecord)
                field.validationMessage = null;
            return ValidateReportParameters();
        }

        public bool HandleAction(string actionName, KS_REQUEST_ACTION_CMD_TYPES cmdType)
        {
            MethodInfo handler = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttributes<InteractionControllerHandlerAttribute>()
                    .Any(a => a.ActionName == actionName && a.CmdType == cmdType));
            if (handler == null)
                return false;
            handler.Invoke(this, null);
            return true;
        }
    }
}

namespace Pridavex.Reporting.Common.StandardReports
{
    using Pridavex.AppFoundation.Common;
    using Pridavex.AppFoundation.Presentation;

    public class TimeRangeHelper
    {
        public const string LastNDays = "Last N Days";

        // Number of Days applies only to the "Last N Days" range; clearDisabled empties it when it does not.
        public void HandleTimeRangeTypeChange(ViewControls controls, DataRecord record, bool clearDisabled)
        {
            ViewIntegerField numDays = controls.Find<ViewIntegerField>("NumberOfDays");
            if (numDays == null)
                return;
            numDays.disabled = record.GetStringField("TimeRangeType") != LastNDays;
            if (numDays.disabled && clearDisabled)
                record.Add("NumberOfDays", "");
        }
    }
}
