// Does the reporting engine's part for both report-parameter dialogs: builds each dialog, fills its
// record, calls its three entry points with valid and invalid input and prints the fields and messages.
using System;
using Pridavex;
using Pridavex.AppFoundation.Common;
using Pridavex.AppFoundation.Presentation;
using Pridavex.Model.Interaction;
using Pridavex.Reporting.Common;
using Pridavex.Reporting.SOLMEZA;

/// <summary>
/// Runs two dialog classes through the same scripted sequence of record edits, actions and
/// validations, printing the record after each step.
/// </summary>
static class Program
{
    static void Main()
    {
        // Both dialogs get identical setup and inputs, so any difference between their two
        // printouts comes from the dialog classes themselves.
        foreach (AddEditDialog dialog in new AddEditDialog[] { new AddEditBackupSummary(), new AddEditUsageOverTime() })
        {
            Console.WriteLine("== " + dialog.GetType().Name);
            dialog.Mode = AddEditModeType.New;
            // Each control is named after a record field, because Show matches a control to a
            // field by name to print its enabled or disabled state.
            dialog.Controls.AddRange(new ViewField[] { new ViewIntegerField { name = "NumberOfDays" },
                new ViewDateTimeField { name = "StartDateTime" }, new ViewDateTimeField { name = "EndDateTime" } });
            // TimeRangeType has a field here but no control, so Show prints it without an enabled
            // or disabled note.
            MetaObjectType detail = new MetaObjectType { name = "EditReportDetail" };
            detail.Fields.Add(new ConstrainedStringField { name = "TimeRangeType" });
            dialog.MetaObjects.Add(detail);
            // Later steps call Add again with an existing name to change the field's value before
            // acting on it.
            dialog.RootDataRecord.Add("TimeRangeType", "Last N Days");
            dialog.RootDataRecord.Add("NumberOfDays", "30");

            dialog.Start();
            Show(dialog, "Dialog_Start (New)");
            // Three inputs for NumberOfDays: the value the record already holds, an empty string
            // and a far larger number.
            Validate(dialog, "NumberOfDays", "30");
            Validate(dialog, "NumberOfDays", "");
            Validate(dialog, "NumberOfDays", "1000");

            dialog.RootDataRecord.Add("TimeRangeType", "Fixed Range");
            // The range type is changed in the record first; the action then tells the dialog that
            // the value changed.
            dialog.HandleAction("TimeRangeTypeChanged", KS_REQUEST_ACTION_CMD_TYPES.VALUE_CHANGED);
            Show(dialog, "TimeRangeType -> Fixed Range");
            DateTime start = new DateTime(2024, 1, 1);
            dialog.RootDataRecord.Add("StartDateTime", start.ToPridavexStringValue());
            // Three end times against the same start: ten days later, a thousand days later and
            // twelve hours later.
            Validate(dialog, "EndDateTime", start.AddDays(10).ToPridavexStringValue());
            Validate(dialog, "EndDateTime", start.AddDays(1000).ToPridavexStringValue());
            Validate(dialog, "EndDateTime", start.AddHours(12).ToPridavexStringValue());

            dialog.RootDataRecord.Add("TimeRangeType", "Last N Days");
            dialog.HandleAction("TimeRangeTypeChanged", KS_REQUEST_ACTION_CMD_TYPES.VALUE_CHANGED);
            Show(dialog, "TimeRangeType -> Last N Days");
        }
    }

    /// <summary>
    /// Writes the value into the record, runs the dialog's validation and prints the verdict with
    /// the record's state.
    /// </summary>
    static void Validate(AddEditDialog dialog, string field, string value)
    {
        dialog.RootDataRecord.Add(field, value);
        bool valid = dialog.Validate();
        Show(dialog, string.Format("ValidateReportParameters with {0}=\"{1}\": {2}", field, value, valid ? "valid" : "INVALID"));
    }

    static void Show(AddEditDialog dialog, string step)
    {
        Console.WriteLine("-- " + step + "; response " + dialog.ResponseCode);
        foreach (DataField f in dialog.RootDataRecord)
        {
            // Find gives null when no control has the field's name, and then no state is printed
            // for that field.
            ViewField view = dialog.Controls.Find<ViewField>(f.name);
            // Only the field's first value is printed.
            Console.WriteLine("   {0,-14} = \"{1}\"{2}{3}", f.name, f.FieldValue[0].value,
                view == null ? "" : view.disabled ? " (disabled)" : " (enabled)",
                f.validationMessage == null ? "" : "  ! " + f.validationMessage);
        }
    }
}
