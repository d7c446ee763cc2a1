/*
 * TLD payload: a type tag plus its data as text.
 */
namespace RenbeDor.Models
{
    public class TLD
    {
        public string TldType { get; set; }
        public string Data { get; set; }
    }
}
