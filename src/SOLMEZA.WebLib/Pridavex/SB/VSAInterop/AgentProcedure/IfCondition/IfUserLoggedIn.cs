namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    /// <summary>
    /// Concrete scriptIf class for if a user is logged in
    /// </summary>
    public class IfUserLoggedIn : ScriptIfCondition
    {
        /// <summary>
        /// Written to the ifFunction column by InsertDB; 9 marks this condition.
        /// </summary>
        public override int FunctionNumber
        {
            get { return 9; }
        }

        /// <summary>
        /// Kept in Param1.
        /// </summary>
        public virtual string Username
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public override string ToString()
        {
            return string.Format("If User '{0}' is Logged In", Username);
        }
    }
}
