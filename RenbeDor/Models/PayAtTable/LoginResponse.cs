/*
 * Login result: response code, text and the issued session id.
 */
namespace RenbeDor.Models.PayAtTable
{
    public class LoginResponse
    {
        public string RespCode { get; set; }
        public string RespText { get; set; }
        public string SessionId { get; set; }
    }
}
