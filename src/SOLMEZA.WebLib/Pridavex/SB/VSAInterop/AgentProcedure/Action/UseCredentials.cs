/*
 * An action with no parameters of its own; it only reports the UserCredential action type.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class UseCredentials : ScriptAction
    {
        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.UserCredential;
            }
        }
    }
}
