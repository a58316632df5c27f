/*
 * Writes an alert to the database for derived classes, which supply an alert type ID, a set of
 * named parameters and a flag that decides whether to alert. Save inserts one alertAction row
 * stamped with the database server's current time and reads back its new identity. It then inserts
 * one alertTuple row per parameter, linked to that identity.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using Valtania.DB.SQL;

namespace Pridavex.SB.VSAInterop.Alert
{
    /// <summary>
    /// Allows derivation from VSA 6.1 alerts
    /// </summary>
    public abstract class AlertBase
    {
        public void Save()
        {
            // When ShouldAlert is false, nothing is written.
            if (!ShouldAlert)
            {
                return;
            }

            // SCOPE_IDENTITY returns the identity created by this insert; the cast to INT lets
            // ScalarOperation<int> read it.
            string insertAlertActionSql = @"INSERT INTO alertAction (alertType,alertTime) 
											VALUES (@AlertId, CURRENT_TIMESTAMP);
											SELECT CAST(SCOPE_IDENTITY() AS INT)";

            int alertActionId = SQLClientExecute.ScalarOperation<int>(insertAlertActionSql,
                                                                      new SQLParams { { "AlertId", AlertId}});

            // StringDictionary stores keys in lower case, so every tupleName is written
            // lower-cased.
            foreach (DictionaryEntry entry in AlertParameters)
            {
                string insertAlertTupleSql = @"INSERT INTO alertTuple (id, tupleName, tupleValue) 
						 VALUES (@id, @tupleName, @tupleValue); ";

                SQLParams tupleParams = new SQLParams();
                tupleParams["id"] = alertActionId;
                tupleParams["tupleName"] = entry.Key;
                
                string value = null;
                if (entry.Value != null)
                {
                    value = Convert.ToString(entry.Value);
                    // Values longer than 3000 characters are cut to the first 3000; a
                    // 3500-character value is stored as 3000. Null values are passed through as
                    // null.
                    value = value.Substring(0, Math.Min(value.Length, 3000));
                }
                tupleParams["tupleValue"] = value;

                SQLClientExecute.NonQueryOperation(insertAlertTupleSql, tupleParams);
            }
        }

        #region Abstract Members

        /// <summary>
        /// The one required alert parameter that every V6.1 alert should have.
        /// </summary>
        protected abstract int AlertId { get; }
        protected abstract StringDictionary AlertParameters { get; }
        protected abstract bool ShouldAlert { get; }

        #endregion
    }
}
