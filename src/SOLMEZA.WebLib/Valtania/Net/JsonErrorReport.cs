/*
 * Builds the JSON body and HTTP status for a failed request. Only "success" and "msg" are
 * serialised because of the opt-in attribute; StatusCode and StatusDescription stay on the object
 * for the caller to put on the HTTP response. Static factories map an exception to a report or to
 * null, and Reporters chains such factories so that the first non-null report wins.
 * DefaultTranslators is the fallback chain, and because GenericError never returns null, that
 * chain always yields a report.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

using Valtania.Diagnostics;

using Pridavex.Utility.Globalization;

namespace Valtania.Net
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonErrorReport
    {
        /// <summary>
        /// Defaults describe a server failure, so a report built with only a message still carries
        /// status 500.
        /// </summary>
        public JsonErrorReport()
        {
            StatusCode          = (int)HttpStatusCode.InternalServerError;
            Success             = false;
        }

        public int                      StatusCode          { get; set; }
        public string                   StatusDescription   { get; set; }


        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool                     Success     { get; set; }

        [JsonProperty("msg", NullValueHandling = NullValueHandling.Ignore)]
        public string                   Message     { get; set; }

        /// <summary>
        /// Returns a 400 report only for contract assertion failures and null for anything else, so
        /// a chain moves on to its next entry.
        /// </summary>
        public static JsonErrorReport ContractFailed(Exception e)
        {
            return e is Contract.AssertionFailedException
                ? new JsonErrorReport
                    {
                        StatusCode          = (int)HttpStatusCode.BadRequest,
                        StatusDescription   = Xlate.Translate("Bad Request"),
                        Message             = Xlate.Translate("The request was invalid: " + e.Message)
                    }
                : null;
        }

        /// <summary>
        /// Matches every exception, so any entry placed after it in a chain is never reached.
        /// </summary>
        public static JsonErrorReport GenericError (Exception e)
        {
            return new JsonErrorReport
            {
                StatusCode              = (int)HttpStatusCode.InternalServerError,
                StatusDescription       = Xlate.Translate("Error"),
                Message                 = Xlate.Translate("There was a problem on the server: " + e.Message)
            };
        }

        public class Reporters : List<ForException>
        {
            /// <summary>
            /// Runs entries in list order; once er is non-null the ?? short-circuits and later
            /// delegates are not invoked, and an empty list gives null.
            /// </summary>
            public JsonErrorReport ReportForException(Exception e)
            {
                JsonErrorReport er = null;

                ForEach
                    ( erfe => er = er ?? erfe(e)
                    );

                return er;
            }

            /// <summary>
            /// Wraps erfe so that it runs only when e is a T and yields null otherwise.
            /// </summary>
            public ForException IfType<T>(ForException erfe)
            {
                return e => e is T ? erfe(e) : null;
            }

            public new void Add<T>(ForException erfe)
            {
                Add(IfType<T>(erfe));
            }
            
            public new void Insert<T>(int index, ForException erfe)
            {
                Insert(index, IfType<T>(erfe));
            }
        }

        public delegate JsonErrorReport ForException(Exception e);

        /// <summary>
        /// Returns a new list on each get, so changing it does not affect later callers.
        /// </summary>
        public static JsonErrorReport.Reporters DefaultTranslators
        {
            get
            {
                return new Reporters
                    { new ForException(ContractFailed)
                    , new ForException(GenericError)
                    , new ForException
                        ( new Reporters().ReportForException
                        )
                    };
            }
        }
        

    }
}
