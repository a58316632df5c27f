/*
 * Describes sending a message to the agent's user, either at once or behind a flashing tray icon.
 * The text and the delivery type live in private fields and become Param1 and Param2 only when
 * read.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class SendMessage : ScriptAction
    {
        private String _message;
        private MessageType _messageType;
        public enum MessageType
        {
            HideBehindFlashingTrayIcon = 0,
            SendNow = 1
        }

        public SendMessage() {
        }

        public SendMessage(string message, MessageType messageType) {
            _message = message;
            _messageType = messageType;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.SendMessage;
            }
        }

        protected override string Param1
        {
            // Doubles each angle bracket, so "a<b>" is emitted as "a<<b>>". A null message makes
            // Replace throw.
            get { return _message.Replace("<", "<<").Replace(">", ">>"); }
        }

        protected override string Param2
        {
            // SendNow is emitted as "1" and HideBehindFlashingTrayIcon as "0".
            get { return ((int)_messageType).ToString(); }
        }

        public virtual string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public virtual MessageType NotifyType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        public override string ToString()
        {
            return String.Format("Send Message: \"{0}\" {1}", _message, (NotifyType == MessageType.SendNow) ? "Now" : "After User Clicks the Tray");
        }
    }
}
