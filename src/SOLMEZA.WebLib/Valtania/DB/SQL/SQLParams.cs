using System.Collections.Generic;

namespace Valtania.DB.SQL
{
    /// <summary>
    /// Parameters of a statement, by name without the leading "@". A null value is sent as DBNull.
    /// </summary>
    public class SQLParams : Dictionary<string, object>
    {
        /// <summary>
        /// Hides Dictionary.Add to return this for chaining. A name that is already present still
        /// throws ArgumentException.
        /// </summary>
        public new SQLParams Add(string name, object value)
        {
            base.Add(name, value);
            return this;
        }

        public void Add(KeyValuePair<string, object> param)
        {
            base.Add(param.Key, param.Value);
        }

        /// <summary>
        /// Adds the other parameters; a name already present takes the other's value.
        /// </summary>
        public void AddAll(SQLParams other)
        {
            foreach (KeyValuePair<string, object> param in other)
            {
                // The indexer overwrites where Add would throw, so the other's values win.
                this[param.Key] = param.Value;
            }
        }
    }

    public class SQLCommand
    {
        public SQLCommand(string commandText)
        {
            CommandText = commandText;
        }

        public string CommandText { get; private set; }
    }
}
