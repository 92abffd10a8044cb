/*
 * Carries one raw message with its type and password, defaulting to an Invalid type with empty
 * content and password.
 */
namespace Snarl50
{
	public class MessageInfo
	{
		public MessageTypes MessageType = MessageTypes.Invalid;
		public string Content = "";
		public string Password = "";

		public MessageInfo()
		{
		}

		public MessageInfo(MessageTypes type, string content, string password)
		{
			MessageType = type;
			Content = content;
			Password = password;
		}
	}
}
