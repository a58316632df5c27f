// Stand-in for the VSA reporting framework's data side (Pridavex.AppFoundation.Common and the DateTime
// extension in Pridavex): the dialog's data record and its fields. Written from the calls of AddEditWebDialogs only.
namespace Pridavex
{
    using System;
    using System.Globalization;

    public static class PridavexDateTimeExtensions
    {
        public const string Format = "yyyy-MM-ddTHH:mm:ss";

        public static string ToPridavexStringValue(this DateTime value)
        {
            return value.ToString(Format, CultureInfo.InvariantCulture);
        }
    }
}

namespace Pridavex.AppFoundation.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public enum AddEditModeType { New, Edit }

    public class NamedItem
    {
        public string name;
    }

    // A list of named items, looked up by name and type.
    public class NamedList<TItem> : List<TItem> where TItem : NamedItem
    {
        public T Find<T>(string name) where T : TItem
        {
            return this.OfType<T>().FirstOrDefault(i => i.name == name);
        }
    }

    public class FieldValueType
    {
        public string value;
    }

    public class DataField : NamedItem
    {
        public FieldValueType[] FieldValue = { new FieldValueType() };
        public string validationMessage;
    }

    // The record of field values the dialog edits; the engine fills it from the form and reads it back.
    public class DataRecord : NamedList<DataField>
    {
        public void Add(string name, string value)
        {
            DataField field = GetDataField(name);
            if (field == null)
                Add(field = new DataField { name = name });
            field.FieldValue[0].value = value;
        }

        public DataField GetDataField(string name)
        {
            return Find<DataField>(name);
        }

        public string GetStringField(string name)
        {
            DataField field = GetDataField(name);
            return field == null ? null : field.FieldValue[0].value;
        }

        public int GetIntField(string name)
        {
            return int.Parse(GetStringField(name), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTimeField(string name)
        {
            return DateTime.Parse(GetStringField(name), CultureInfo.InvariantCulture);
        }
    }
}
