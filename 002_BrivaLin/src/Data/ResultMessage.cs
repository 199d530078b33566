using static BrivaLin.Data.KPLib;
using System;
using System.Linq;

namespace BrivaLin.Data
{
    public class ResultMessage
    {
        
        private string fMsg;
        private string fMsgDesc;
        private string fMsgData;
        private kpMessageType fMsgType;

        public ResultMessage()
        {
            fMsg = string.Empty;
            fMsgDesc = String.Empty;
            fMsgData = string.Empty;
            fMsgType = kpMessageType.None;
        }

        /// <summary>
        /// Clears the message object.
        /// </summary>
        public void Clear()
        {
            fMsg = string.Empty;
            fMsgDesc = String.Empty;
            fMsgData = string.Empty;
            fMsgType = kpMessageType.None;
        }

        /// <summary>
        /// The Msg member is used for the primary message. the Msg string is used to
        /// look up the windows Title caption.
        /// </summary>
        public string Msg
        {
            get { return fMsg; }
            set
            {
                fMsg = value;
                fMsgDesc = value + "_DESC";
            }
        }

        /// <summary>
        /// Get the value of the Message Description without having to set this value
        /// separately from the message. If the message is set in code a "_DESC" suffix
        /// will automatically be appended to the message.
        /// </summary>
        public string MsgDesc
        {
            get { return fMsgDesc; }
        }

        /// <summary>
        /// Any data that should be exchanged as part of the message can be 
        /// stored in the MsgData member. The calling library is aware of the 
        /// type of data in the MsgData member.
        /// </summary>
        public string MsgData
        {
            get { return fMsgData; }
            set { fMsgData = value; }
        }


        /// <summary>
        /// The MsgType is used to determine the Ok, Cancel, No and Yes buttons to
        /// be displayed on the form.
        /// </summary>
        public kpMessageType MsgType
        {
            get { return fMsgType; }
            set { fMsgType = value; }
        }
    }
}
