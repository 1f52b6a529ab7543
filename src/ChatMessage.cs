/*
 * A parsed '!' chat command: sender, command word, following words and original text.
 */
namespace Versus
{
    public class ChatMessage
    {
        public ChatUser User { get; set; }
        public string Command { get; set; }
        public string[] Arguments { get; set; }
        public string RawMessage { get; set; }
    }
}
