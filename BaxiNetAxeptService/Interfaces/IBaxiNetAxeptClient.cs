/*
 * Declares four payment operations (register, authorize, capture, query), each returning a
 * NetAxeptResponse that wraps the typed reply or an exception reply.
 */
namespace BaxiNetAxeptService.Interfaces
{
    using BaxiWcfService.Models.NetAxept;

    public interface IBaxiNetAxeptClient
    {
        NetAxeptResponse<RegisterResponse> RegisterPayment(RegisterRequest registerReq);

        NetAxeptResponse<ProcessResponse> AuthorizePayment(AuthorizePaymentRequest authReq);

        NetAxeptResponse<ProcessResponse> CapturePayment(CapturePaymentRequest capturePaymentReq);

        NetAxeptResponse<PaymentInfo> QueryTransaction(QueryRequest queryReq);
    }
}
