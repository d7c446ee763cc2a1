/*
 * Response code and text returned for a disconnect.
 */
namespace RenbeDor.Models.PayAtTable
{
    public class DisconnectResponse
    {
        public string RespCode { get; set; }
        public string RespText { get; set; }
    }
}
