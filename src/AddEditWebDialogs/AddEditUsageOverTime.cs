/*
 * Manages the time inputs of an add/edit report dialog built on AddEditDialog. Dialog_Start gives
 * a new record a one-day window starting now and locks the date pickers.
 * ProcessTimeRangeTypeChange handles the TimeRangeTypeChanged value change: it unlocks the pickers
 * only for "Fixed Range" and lets TimeRangeHelper update the dependent controls.
 * ValidateReportParameters uses the disabled state of the NumberOfDays and StartDateTime views to
 * decide which checks apply, so the flags set elsewhere steer validation.
 */
namespace Pridavex.Reporting.SOLMEZA
{
    using System;
    using System.ComponentModel.Design;
    using Pridavex;
    using Pridavex.Reporting.Common.StandardReports;
    using Pridavex.Reporting.Common;
    using Pridavex.AppFoundation.Common;
    using Pridavex.AppFoundation.Presentation;
    using Pridavex.Model.Interaction;

    public class AddEditUsageOverTime : AddEditDialog
    {
        protected override void Dialog_Start()
        {
            base.Dialog_Start();
            if (this.Mode == AddEditModeType.New)
            {
                // A new record gets a window from now to the same time tomorrow, exactly 1 day, so
                // it passes the 1 to 999 day check if the pickers are later enabled.
                this.RootDataRecord.Add("StartDateTime", DateTime.Now.ToPridavexStringValue());
                this.RootDataRecord.Add("EndDateTime", DateTime.Now.AddDays(1).ToPridavexStringValue());
                ViewDateTimeField StartDateTimeView = Controls.Find<ViewDateTimeField>("StartDateTime");
                ViewDateTimeField EndDateTimeView = Controls.Find<ViewDateTimeField>("EndDateTime");
                // While the pickers are locked, ValidateReportParameters skips the date span
                // check.
                StartDateTimeView.disabled = true;
                EndDateTimeView.disabled = true;
            }
        }

        protected override bool ValidateReportParameters()
        {
            ViewIntegerField numDaysView = Controls.Find<ViewIntegerField>("NumberOfDays");
            ViewDateTimeField startDateView = Controls.Find<ViewDateTimeField>("StartDateTime");
            int numDays = 0;
            
            // An enabled NumberOfDays view must hold a value; an empty entry fails before
            // GetIntField runs, with the out-of-range message.
            if (!numDaysView.disabled)
            {
                DataField num_days_field = RootDataRecord.GetDataField("NumberOfDays");
                if (string.IsNullOrEmpty(num_days_field.FieldValue[0].value))
                {
                    DataField days_field = RootDataRecord.Find<DataField>("NumberOfDays");
                    days_field.validationMessage = "Number of Days needs to be between 1 and 999";
                    SetInteractionResponse(KS_RESPONSE_CODES.IndividualFieldError, true, true);
                    return false;
                }
                numDays = RootDataRecord.GetIntField("NumberOfDays");
            }
            else
            {
                DataField num_days_field = RootDataRecord.GetDataField("NumberOfDays");
                if (string.IsNullOrEmpty(num_days_field.FieldValue[0].value))
                {
                    // When the view is disabled, an empty value becomes "0" so the record holds a
                    // number; numDays stays 0 and is not range-checked.
                    num_days_field.FieldValue[0].value = "0";   
                }
            }

            DateTime startDate = RootDataRecord.GetDateTimeField("StartDateTime");
            DateTime endDate = RootDataRecord.GetDateTimeField("EndDateTime");

            // Validate the numer of days
            if (!numDaysView.disabled)
            {
                // Check the range of days
                if (1 > numDays || 999 < numDays)
                {
                    // The range is inclusive: 0 and 1000 fail, 1 and 999 pass. The message is
                    // attached to the NumberOfDays field.
                    DataField days_field = RootDataRecord.Find<DataField>("NumberOfDays");
                    days_field.validationMessage = "Number of Days needs to be between 1 and 999";
                    SetInteractionResponse(KS_RESPONSE_CODES.IndividualFieldError, true, true);
                    return false;                   
                }

            }

            // Validate the start and the end dates
            if (!startDateView.disabled)
            {
                // Check the range of days
                if (1 > endDate.Subtract(startDate).Days || 999 < endDate.Subtract(startDate).Days)
                {
                    // TimeSpan.Days counts whole days, truncated toward zero. A start at 10:00 and
                    // an end at 09:00 the next day give 0 and fail; an end before the start gives
                    // a negative count and also fails.
                    DataField startDateField = RootDataRecord.Find<DataField>("StartDateTime");
                    startDateField.validationMessage = "The Start and End Dates range needs between 1 and 999 days.";
                    SetInteractionResponse(KS_RESPONSE_CODES.IndividualFieldError, true, true);
                    return false;
                }
            }
            // The base validation runs only after every local check passes.
            return base.ValidateReportParameters();
        }

        [InteractionControllerHandler("TimeRangeTypeChanged",
            KS_REQUEST_ACTION_CMD_TYPES.VALUE_CHANGED)]
        private void ProcessTimeRangeTypeChange()
        {
            MetaObjectType metaObject = MetaObjects.Find<MetaObjectType>("EditReportDetail");
            ConstrainedStringField TimeRangeField = metaObject.Find<ConstrainedStringField>("TimeRangeType");
            // save handle to the dialog controls
            
            ViewDateTimeField StartDateTimeView = Controls.Find<ViewDateTimeField>("StartDateTime");
            ViewDateTimeField EndDateTimeView = Controls.Find<ViewDateTimeField>("EndDateTime");

            // If the meta object has no TimeRangeType, or its value is empty, the pickers keep
            // their current state.
            if (null != TimeRangeField)
            {
                string TimeRange = RootDataRecord.GetStringField("TimeRangeType");

                if (false == String.IsNullOrEmpty(TimeRange))
                {
                    // Only the exact string "Fixed Range" unlocks both pickers; any other value
                    // locks them, which turns off the date span check.
                    if ("Fixed Range" == TimeRange)
                    {
                        StartDateTimeView.disabled = false;
                        EndDateTimeView.disabled = false;
                    }
                    else
                    {
                        StartDateTimeView.disabled = true;
                        EndDateTimeView.disabled = true;
                    }
                }
            }
            
            // The helper runs whether or not the branch above ran, so the dependent controls
            // follow the new choice.
            TimeRangeHelper trHelper = new TimeRangeHelper();
            // let the controls depened on it update
            trHelper.HandleTimeRangeTypeChange(Controls, RootDataRecord, true);
            // Responds with the same code and flags that the validation failures use.
            SetInteractionResponse(KS_RESPONSE_CODES.IndividualFieldError, true, true);

        }

    }    
}
