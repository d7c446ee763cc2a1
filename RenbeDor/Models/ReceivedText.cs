/*
 * Wraps the text of a print or display message in AgentResponse.
 */
namespace RenbeDor.Models
{
    public class ReceivedText
    {
        public string Text { get; set; }
    }
}
