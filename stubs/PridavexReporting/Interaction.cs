// Stand-in for the VSA interaction model (Pridavex.Model.Interaction): response and request codes, the
// handler attribute and the report's meta objects. Written from the calls of AddEditWebDialogs only.
namespace Pridavex.Model.Interaction
{
    using System;
    using Pridavex.AppFoundation.Common;

    public enum KS_RESPONSE_CODES { Success, IndividualFieldError }

    public enum KS_REQUEST_ACTION_CMD_TYPES { VALUE_CHANGED }

    // Marks a dialog method that handles the named action sent by the form.
    [AttributeUsage(AttributeTargets.Method)]
    public class InteractionControllerHandlerAttribute : Attribute
    {
        public InteractionControllerHandlerAttribute(string actionName, KS_REQUEST_ACTION_CMD_TYPES cmdType)
        {
            ActionName = actionName;
            CmdType = cmdType;
        }

        public string ActionName { get; private set; }
        public KS_REQUEST_ACTION_CMD_TYPES CmdType { get; private set; }
    }

    public class MetaField : NamedItem { }

    // A string field whose value is one of a fixed list.
    public class ConstrainedStringField : MetaField { }

    // The definition of a report object: its fields.
    public class MetaObjectType : NamedItem
    {
        public NamedList<MetaField> Fields = new NamedList<MetaField>();

        public T Find<T>(string name) where T : MetaField
        {
            return Fields.Find<T>(name);
        }
    }
}
