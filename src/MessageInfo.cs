namespace InternalInstantMessenger
{
    using System;
    using System.Collections;
    using System.Security.Permissions;
    
    /// <summary>
    /// Class storing general message info.
    /// </summary>
    /// <remarks>
    /// Class provides the storage consumed by the Communication
    /// object to manage messages send between users.
    /// </remarks>
    [Serializable]
    public class MessageInfo
    {
        /// <summary>
        /// Message body.
        /// </summary>
        private string messageBody;

        /// <summary>
        /// Info about the sender.
        /// </summary>
        private ClientInfo senderInfo;

        /// <summary>
        /// Info about message target.
        /// </summary>
        private ClientInfo targetInfo;

        /// <summary>
        /// Conversation GUID.
        /// </summary>
        private Guid conversationID;

        /// <summary>
        /// Conversation members.
        /// </summary>
        private ArrayList members;
     
        /// <summary>
        /// Conversation type.
        /// </summary>
        private bool multi;

        /// <summary>
        /// Message type.
        /// </summary>
        private MessageType type;

        /// <summary>
        /// Defualt constructor.
        /// </summary>
        public MessageInfo()
        {
            // A blank message gets empty sender and target objects, an empty body, Guid.Empty and
            // an empty member list. Type keeps the enum's default value.
            senderInfo = new ClientInfo();
            targetInfo = new ClientInfo();
            
            messageBody = "";
            conversationID = Guid.Empty;
            members = new ArrayList();
            multi = false;
        }
        
        /// <summary>
        ///  Creates new instance of MessageInfo.
        /// </summary>
        /// <param name="message">Message body.</param>
        /// <param name="target">Target of message.</param>
        /// <param name="source">Origin of message</param>
        /// <param name="conversationIdentifier">Conversation GUID</param>
        /// <param name="multi">Type of conversation</param>
        public MessageInfo(string message, ClientInfo target, ClientInfo source, Guid conversationIdentifier, bool multi, MessageType type)
        {
            // One-to-one form: members is never assigned here and stays null, so Members returns
            // null for such messages.
            senderInfo = source;
            targetInfo = target;
            messageBody = message;
            conversationID = conversationIdentifier;
            this.multi = multi;
            this.type = type;

        }

        /// <summary>
        ///  Creates new instance of MessageInfo.
        /// </summary>
        /// <param name="message">Message body.</param>
        /// <param name="members">List of recipients</param>
        /// <param name="source">Origin of message</param>
        /// <param name="conversationIdentifier">Conversation GUID</param>
        /// <param name="multi">Type of conversation</param>
        public MessageInfo(string message,  ArrayList members, ClientInfo source, Guid conversationIdentifier, bool multi, MessageType type)
        {
            // Group form: TargetInfo is always null. The caller's list is stored by reference, so
            // later changes to it show up in this message.
            senderInfo = source;
            targetInfo = null;
            messageBody = message;
            conversationID = conversationIdentifier;
            this.members = members;
            this.multi = multi;
            this.type = type;
        }

        /// <summary>
        /// Gets/sets message body.
        /// </summary>
        public string MessageBody
        {
            get
            {
                return  messageBody;
            }
            set
            {
                messageBody = value;
            }   
        }
        
        /// <summary>
        /// Gets/sets info about sender.
        /// </summary>
        public ClientInfo SenderInfo
        {
            get
            {
                return senderInfo;
            }
            set
            {
                senderInfo = value;
            }
        }

        /// <summary>
        /// Gets/sets target info.
        /// </summary>
        public ClientInfo TargetInfo
        {
            // Null for messages built with a member list.
            get
            {
                return targetInfo;
            }
            set
            {
                targetInfo = value;
            }
        }

        /// <summary>
        /// Gets/sets list of conversations recipients.
        /// </summary>
        public ArrayList Members
        {
            // Null for messages built with a single target.
            get
            {
                return members;
            }
            set
            {
                members = value;
            }
        }

        /// <summary>
        /// Gets/sets conversation GUID.
        /// </summary>
        public Guid ConversationID
        {
            get
            {
                return conversationID;
            }
            set
            {
                conversationID = value;
            }
        }

        /// <summary>
        /// Gets/sets conversation type.
        /// </summary>
        public bool Multi
        {
            // The flag is stored exactly as the caller passed it. It is not derived from which
            // constructor was used, so it can disagree with whether TargetInfo or Members is set.
            get
            {
                return multi;
            }
            set
            {
                multi = value;
            }
        }
       
        /// <summary>
        /// Read-only; only the two value constructors set it.
        /// </summary>
        public MessageType Type
		{
			get
			{
				return type;
			}
		}
    }
}
