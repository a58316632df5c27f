/*
 * Checks how the backup summary and usage-over-time dialogs behave through Start, Validate and
 * HandleAction. Each test builds its dialog with the Dialog helper, which adds the NumberOfDays
 * and two date controls, a TimeRangeType meta field, and a record dated 2024-01-01 to 2024-01-02.
 * It then changes controls or values before checking presets, the 1 to 999 day limits, messages,
 * response codes and which dates are enabled.
 */
using System;
using Pridavex;
using Pridavex.AppFoundation.Common;
using Pridavex.AppFoundation.Presentation;
using Pridavex.Model.Interaction;
using Pridavex.Reporting.Common;
using Pridavex.Reporting.SOLMEZA;
using Xunit;

public class AddEditDialogTests
{
    /// <summary>
    /// Both texts must match the dialog's messages exactly, since the tests compare them with
    /// Assert.Equal.
    /// </summary>
    const string NumDaysMessage = "Number of Days needs to be between 1 and 999";
    const string RangeMessage = "The Start and End Dates range needs between 1 and 999 days.";

    // The dialog as the engine sets it up: its controls, the report's meta object and a record.
    static T Dialog<T>(AddEditModeType mode, string timeRange, string numDays) where T : AddEditDialog, new()
    {
        T dialog = new T { Mode = mode };
        dialog.Controls.AddRange(new ViewField[] { new ViewIntegerField { name = "NumberOfDays" },
            new ViewDateTimeField { name = "StartDateTime" }, new ViewDateTimeField { name = "EndDateTime" } });
        MetaObjectType detail = new MetaObjectType { name = "EditReportDetail" };
        detail.Fields.Add(new ConstrainedStringField { name = "TimeRangeType" });
        dialog.MetaObjects.Add(detail);
        dialog.RootDataRecord.Add("TimeRangeType", timeRange);
        dialog.RootDataRecord.Add("NumberOfDays", numDays);
        dialog.RootDataRecord.Add("StartDateTime", new DateTime(2024, 1, 1).ToPridavexStringValue());
        dialog.RootDataRecord.Add("EndDateTime", new DateTime(2024, 1, 2).ToPridavexStringValue());
        return dialog;
    }

    static bool Disabled(AddEditDialog dialog, string name)
    {
        return dialog.Controls.Find<ViewField>(name).disabled;
    }

    [Theory]
    [InlineData(AddEditModeType.New, true)]
    [InlineData(AddEditModeType.Edit, false)]
    public void Dialog_Start_presets_and_disables_the_dates_in_new_mode(AddEditModeType mode, bool preset)
    {
        var dialog = Dialog<AddEditBackupSummary>(mode, "Last N Days", "30");
        // One second of slack lets a start preset at about this moment pass the >= check. In Edit
        // mode the record keeps 2024-01-01, which is earlier, so the comparison yields false as
        // that row expects.
        DateTime before = DateTime.Now.AddSeconds(-1);
        dialog.Start();

        DateTime start = dialog.RootDataRecord.GetDateTimeField("StartDateTime");
        Assert.Equal(preset, start >= before);
        Assert.Equal(preset, Disabled(dialog, "StartDateTime"));
        Assert.Equal(preset, Disabled(dialog, "EndDateTime"));
        if (preset)
            Assert.Equal(start.AddDays(1), dialog.RootDataRecord.GetDateTimeField("EndDateTime"));
    }

    /// <summary>
    /// Empty text, 0 and 1000 fail while 1 and 999 pass, so both bounds are inclusive.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("0", false)]
    [InlineData("1", true)]
    [InlineData("999", true)]
    [InlineData("1000", false)]
    public void ValidateReportParameters_wants_1_to_999_days_when_enabled(string numDays, bool valid)
    {
        var dialog = Dialog<AddEditBackupSummary>(AddEditModeType.New, "Last N Days", numDays);
        dialog.Start();

        Assert.Equal(valid, dialog.Validate());
        // A passing value must leave the message null, and a failing one puts NumDaysMessage on
        // the NumberOfDays field itself.
        Assert.Equal(valid ? null : NumDaysMessage, dialog.RootDataRecord.GetDataField("NumberOfDays").validationMessage);
        Assert.Equal(valid ? KS_RESPONSE_CODES.Success : KS_RESPONSE_CODES.IndividualFieldError, dialog.ResponseCode);
    }

    [Fact]
    public void ValidateReportParameters_turns_an_empty_disabled_NumberOfDays_into_0()
    {
        // With NumberOfDays disabled under a fixed range, an empty value is not an error: Validate
        // passes and stores "0" in its place.
        var dialog = Dialog<AddEditBackupSummary>(AddEditModeType.New, "Fixed Range", "");
        dialog.Controls.Find<ViewField>("NumberOfDays").disabled = true;
        dialog.Start();

        Assert.True(dialog.Validate());
        Assert.Equal("0", dialog.RootDataRecord.GetStringField("NumberOfDays"));
    }

    [Theory]
    [InlineData(1.0, true)]
    [InlineData(999.0, true)]
    [InlineData(0.5, false)]
    [InlineData(1000.0, false)]
    public void ValidateReportParameters_wants_a_fixed_range_of_1_to_999_days(double days, bool valid)
    {
        // Edit mode without Start keeps the 2024-01-01 start, so the span comes only from the
        // EndDateTime written below. 0.5 days is 12 hours, too short, and 1000 days is too long.
        var dialog = Dialog<AddEditBackupSummary>(AddEditModeType.Edit, "Fixed Range", "");
        dialog.Controls.Find<ViewField>("NumberOfDays").disabled = true;
        dialog.RootDataRecord.Add("EndDateTime", new DateTime(2024, 1, 1).AddDays(days).ToPridavexStringValue());

        Assert.Equal(valid, dialog.Validate());
        // The range error is attached to StartDateTime, not EndDateTime.
        Assert.Equal(valid ? null : RangeMessage, dialog.RootDataRecord.GetDataField("StartDateTime").validationMessage);
        Assert.Equal(valid ? KS_RESPONSE_CODES.Success : KS_RESPONSE_CODES.IndividualFieldError, dialog.ResponseCode);
    }

    /// <summary>
    /// before is the disabled state set on both dates first, so each row shows a change: Fixed
    /// Range enables them, Last N Days disables them, and an empty type leaves them enabled.
    /// </summary>
    [Theory]
    [InlineData("Fixed Range", true, false)]
    [InlineData("Last N Days", false, true)]
    [InlineData("", false, false)]
    public void ProcessTimeRangeTypeChange_enables_the_dates_only_for_a_fixed_range(string timeRange, bool before, bool after)
    {
        var dialog = Dialog<AddEditBackupSummary>(AddEditModeType.Edit, timeRange, "30");
        dialog.Controls.Find<ViewField>("StartDateTime").disabled = before;
        dialog.Controls.Find<ViewField>("EndDateTime").disabled = before;

        Assert.True(dialog.HandleAction("TimeRangeTypeChanged", KS_REQUEST_ACTION_CMD_TYPES.VALUE_CHANGED));
        Assert.Equal(after, Disabled(dialog, "StartDateTime"));
        Assert.Equal(after, Disabled(dialog, "EndDateTime"));
    }

    [Fact]
    public void UsageOverTime_runs_the_same_way()
    {
        // Start presets and disables the dates, and the Fixed Range change enables them again. An
        // end set a day in the past then lies before the preset start, so Validate fails with the
        // range message.
        var dialog = Dialog<AddEditUsageOverTime>(AddEditModeType.New, "Fixed Range", "30");
        dialog.Start();
        dialog.HandleAction("TimeRangeTypeChanged", KS_REQUEST_ACTION_CMD_TYPES.VALUE_CHANGED);
        dialog.RootDataRecord.Add("EndDateTime", DateTime.Now.AddDays(-1).ToPridavexStringValue());

        Assert.False(Disabled(dialog, "StartDateTime"));
        Assert.False(dialog.Validate());
        Assert.Equal(RangeMessage, dialog.RootDataRecord.GetDataField("StartDateTime").validationMessage);
    }
}
