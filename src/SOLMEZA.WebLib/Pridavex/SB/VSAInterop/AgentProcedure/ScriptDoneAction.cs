/*
 * Record of a page to call back when a script finishes. It holds the Callback condition, the page
 * URL and the owning Script, and InsertDB writes them as one scriptDoneAction row keyed by that
 * script's Id. Script.AddScriptDoneAction and RegisterScriptDoneAction set the Script link before
 * CreateScript calls InsertDB.
 */
namespace Pridavex.SB.VSAInterop.AgentProcedure
{
    public class ScriptDoneAction
    {
        #region Properties & Constructors
  
        private Callback _CallbackOn ;
        private string _Url;
        public ScriptDoneAction()
        {}
            public ScriptDoneAction(Callback callbackOn, string url)
                : this()
            {
                Page = url;
                CallbackOn = callbackOn;        
            }


        public virtual Callback CallbackOn
        {
            get { return _CallbackOn; }
            set { _CallbackOn = value; }
        }


        /// <summary>
        /// The url for the second page to launch
        /// </summary>
        /// <example>	http://localhost/MySecondPage.aspx?someParamForMyPage=woo</example>
        public virtual string Page
        {
            get { return _Url; }
            set { _Url = value; }
        }

        private Script _Script;

        public virtual Script Script
        {
            get { return _Script;}
            set { _Script = value; }
        }

        #endregion

       public override int GetHashCode()
        {
            return (_Url + _Script).GetHashCode();
        }

        public override bool Equals(object o)
        {
            // Two actions are equal when their scripts have the same Id and their Page values
            // match. Both must have a Script set, and reading Id may assign a random id to a
            // script that has none.
            return (o is ScriptDoneAction) &&
                (o as ScriptDoneAction).Script.Id == Script.Id &&
                (o as ScriptDoneAction).Page == Page;
        }

         public void InsertDB()
         {
             string sql = @"INSERT INTO
							scriptDoneAction (scriptId, execCondition, localWebPage)
							VALUES		    (@scriptId, @execCondition, @localWebPage)";

             // Script must be set before this runs. CallbackOn is stored as its integer value in
             // execCondition.
             DB.GenericClient.ExecuteNonQuery(
                 new System.Data.SqlClient.SqlCommand(sql)
                 {
                     Parameters = {
                       new System.Data.SqlClient.SqlParameter("scriptId", Script.Id),
                       new System.Data.SqlClient.SqlParameter("execCondition", (int)CallbackOn),
                       new System.Data.SqlClient.SqlParameter("localWebPage", Page)
                 }});
         }
    }
}
