/*
 * Condition that asks the user a question with a timeout. Question, YesMessage and NoMessage live
 * in fields and are packed into Param1 when the base class reads it, while Timeout is kept as text
 * in Param2. Assigning Param1 parses the packed form back into the three fields.
 */
using System;

namespace Pridavex.SB.VSAInterop.AgentProcedure.IfCondition
{
    public class IfUserAnswersYes : ScriptIfCondition
    {
        #region Properties & Constructors

        private string _Question;
        private string _YesMessage;
        private string _NoMessage;

        public IfUserAnswersYes()
        { }
        public IfUserAnswersYes(string question, int timeout)
        {
            Question = question;
            Timeout = timeout;
            YesMessage = string.Empty;
            NoMessage = string.Empty;
        }

        public IfUserAnswersYes(string question, string yesMessage, string noMessage, int timeout)
        {
            Question = question;
            Timeout = timeout;
            YesMessage = yesMessage;
            NoMessage = noMessage;
        }

        public virtual string YesMessage
        {
            get { return _YesMessage; }
            set { _YesMessage = value; }
        }

        public virtual string NoMessage
        {
            get { return _NoMessage; }
            set { _NoMessage = value; }
        }


        /// <summary>
        /// Concatenates the Question with the YesMessage and NoMessage in the +++YES: and +++NO: form.
        /// </summary>
        protected override string Param1
        {
            get
            {
                // Each message is written only when it is non-empty, YES before NO, followed by
                // the question. For example, yes 'ok', an empty no and question 'Reboot?' give
                // '+++YES:ok+++Reboot?'.
                return (string.IsNullOrEmpty(YesMessage) ? "" : string.Format("+++YES:{0}+++", YesMessage)) +
                    (string.IsNullOrEmpty(NoMessage) ? "" : string.Format("+++NO:{0}+++", NoMessage)) +
                    Question;
            }
            set
            {
                // The value must not be null, since Trim is called on it; leading whitespace is
                // removed before the markers are checked.
                string inMessage = value.Trim();
                if (inMessage.StartsWith("+++YES:")) // there is a YesMessage specified
                {
                    // Skips the seven characters of '+++YES:'. The message runs up to the next
                    // '+++', which must be present; otherwise IndexOf returns -1 and Substring
                    // throws.
                    inMessage = inMessage.Substring(7);
                    YesMessage = inMessage.Substring(0, inMessage.IndexOf("+++"));
                    inMessage = inMessage.Substring(inMessage.IndexOf("+++") + 3);
                }
                // This check runs after the YES part has been cut off, so only the order YES then
                // NO is recognised, which matches what the getter writes.
                if (inMessage.StartsWith("+++NO:")) // there is a NoMessage specified
                {
                    inMessage = inMessage.Substring(6);
                    NoMessage = inMessage.Substring(0, inMessage.IndexOf("+++"));
                    inMessage = inMessage.Substring(inMessage.IndexOf("+++") + 3);
                }
                Question = inMessage;
            }
        }

        #endregion

        public override int FunctionNumber
        {
            get { return 6; }
        }

        public virtual string Question
        {
            get { return _Question; }
            set { _Question = value; }
        }

        public virtual int Timeout
        {
            get { return Convert.ToInt32(Param2); }
            set { Param2 = value.ToString(); }
        }

        public override string ToString()
        {
            return string.Format("User Answers '{0}' Within {1} Minutes When Asked '{2}'", YesMessage, Timeout, Question);
        }
    }
}
