/*
 * Carries an alert request payload and the strings returned for it, and doubles as the exception
 * thrown when a post fails. Index 0 of the response strings is the status and index 1 the XML
 * response, while index 2 holds an error trace that feeds Message and StackTrace. The static
 * properties build a new canned instance on every read.
 */
using System;
using System.Collections.Generic;

namespace Pridavex.SB.VSAInterop.Alert
{
    public class AlertRequestResponse : Exception
    {
        public static AlertRequestResponse AlertsNotSupportedOn5x
        {
            get
            {
                return new AlertRequestResponse("N/A", 
                            "SUCCESS",
                            "Alerts are not supported on 5.x VSAs",
                            "Nothing sent; nothing returned");
            }
        }

        public static AlertRequestResponse AgentHasAlertsDisabled
        {
            get
            {
                return new AlertRequestResponse("N/A",
                            "SUCCESS",
                            "This agent has alerts disabled",
                            "Nothing sent; nothing returned");
            }
        }

        /// <summary>
        /// Has only two response strings, so XmlResponseString holds the explanation,
        /// ErrorStackTraceString is "" and Message falls back to the base message.
        /// </summary>
        public static AlertRequestResponse HermesWebServiceUnavailable
        {
            get
            {
                return new AlertRequestResponse("N/A", 
                            "FAILURE",
                            "You do not have the HermesWebServiceHelper class available");
            }
        }

        public static AlertRequestResponse NoRequestMadeNoResponseNeeded
        {
            get
            {
                return new AlertRequestResponse("N/A",
                            "SUCCESS",
                            "No request was made",
                            "No response was needed");
            }
        }


        string requestPayload;
        string[] responseStrings;

        /// <summary>
        /// A null or empty response list becomes {"NO RESPONSE"}, making Success false and indexes
        /// 1 and 2 read as "".
        /// </summary>
        public AlertRequestResponse(string requestPayload, params string[] responseStrings)
        {
            this.requestPayload = requestPayload;
            this.responseStrings = responseStrings;

            if (this.responseStrings == null || this.responseStrings.Length == 0)
            {
                this.responseStrings = new string[] { "NO RESPONSE" };
            }
        }

        public override string ToString()
        {
            return string.Format("REQUEST----------\n{0}\nRESPONSE----------\n{1}\n",
                requestPayload,
                string.Join("\n-----\n", responseStrings));
        }


        /// <summary>
        /// Uses ErrorSummary only when there is a third string to summarise.
        /// </summary>
        public override string Message
        {
            get
            {
                if (responseStrings.Length > 2)
                {
                    return ErrorSummary;
                }

                return base.Message;
            }
        }

        public override string StackTrace
        {
            get
            {
                // The error trace from the responses is appended after the local stack trace.
                return base.StackTrace + "\n--\nMessageSys Stack Trace:\n" + ErrorStackTraceString;
            }
        }

        public string this[int ix]
        {
            get
            {
                // An index past the end yields "" rather than throwing.
                if (responseStrings.Length <= ix)
                {
                    return "";
                }

                return responseStrings[ix];
            }
        }

        public bool Success
        {
            get
            {
                return this[0] == "SUCCESS";
            }
        }

        public string XmlResponseString
        {
            get
            {
                return this[1];
            }
        }

        public string ErrorStackTraceString
        {
            get
            {
                return this[2];
            }
        }

        /// <summary>
        /// The first line of the error trace, e.g. "Timeout\n at X" gives "Timeout"; a trace
        /// without a newline is returned whole.
        /// </summary>
        public string ErrorSummary
        {
            get
            {
                int firstNewline = ErrorStackTraceString.IndexOf("\n");
                if (firstNewline != -1)
                {
                    return ErrorStackTraceString.Substring(0, firstNewline);
                }

                return ErrorStackTraceString;
            }
        }
    }
}
