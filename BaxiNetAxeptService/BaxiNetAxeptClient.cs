/*
 * Sends NetAxept payment requests as HTTP GET calls whose query string is built by reflection from
 * the public properties of the request object. Each typed operation (register, authorize, capture,
 * credit, query) passes its request to the generic GetData. That method reads the XML body into
 * the expected reply type, or into an ExceptionResponse if that fails, and returns null on any
 * other outcome. Terminal requests use a separate GetData overload that turns off redirects and
 * reads the result from the Location header of the reply. No state is kept between calls apart
 * from the process-wide TLS setting.
 */
namespace BaxiNetAxeptService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Xml.Serialization;
    using ValnoLio.Log;
    using ValnoLio.Xml;
    using BaxiWcfService.Models.NetAxept;
    using Interfaces;

    /// <summary>
    /// Client to communicate with NetAxept through their REST service
    /// </summary>
    public class BaxiNetAxeptClient : IBaxiNetAxeptClient
    {
        #region Methods

        /// <summary>
        ///     Gets the transaction id used in all following calls.
        /// </summary>
        /// <param name="registerReq">register payment details</param>
        /// <returns>A transaction id for this transaction</returns>
        public NetAxeptResponse<RegisterResponse> RegisterPayment(RegisterRequest registerReq)
        {
            return this.GetData<RegisterRequest, RegisterResponse>(registerReq);
        }

        /// <summary>
        /// Resolves to the non-generic GetData overload, because the generic one cannot infer
        /// TReceive from the argument alone.
        /// </summary>
        public HttpStatusCode TerminalRequest(TerminalRequest transReq)
        {
            return GetData(transReq);
        }

        /// <summary>
        ///     Complete the transaction 
        ///     Transaction type: AUTH
        /// </summary>
        /// <param name="authReq">GetData needed to complete an payment authorication transaction</param>
        /// <returns>The processing response, or null if the request failed.</returns>
        public NetAxeptResponse<ProcessResponse> AuthorizePayment(AuthorizePaymentRequest authReq)
        {
            return this.GetData<AuthorizePaymentRequest, ProcessResponse>(authReq);
        }

        /// <summary>
        ///     Capture the money for this transaction.
        ///     Transaction type: SALE
        /// </summary>
        /// <param name="capturePaymentReq">capture details</param>
        /// <returns>The processing response, or null if the request failed.</returns>
        public NetAxeptResponse<ProcessResponse> CapturePayment(CapturePaymentRequest capturePaymentReq)
        {
            return this.GetData<CapturePaymentRequest, ProcessResponse>(capturePaymentReq);
        }

        /// <summary>
        ///     Credit the money for this transaction
        ///     Transaction type: CREDIT
        /// </summary>
        /// <param name="creditPaymentReq">credit details</param>
        /// <returns>The processing response, or null if the request failed.</returns>
        public NetAxeptResponse<ProcessResponse> CreditPayment(CreditPaymentRequest creditPaymentReq)
        {
            return this.GetData<CreditPaymentRequest, ProcessResponse>(creditPaymentReq);
        }

        /// <summary>
        /// Query the transaction for info
        /// </summary>
        /// <param name="queryReq">queryReq</param>
        /// <returns>A list of payments belonging to this ID Also returns a statuscode to go with it.</returns>
        public NetAxeptResponse<PaymentInfo> QueryTransaction(QueryRequest queryReq)
        {
            return this.GetData<QueryRequest, PaymentInfo>(queryReq);
        }

        /// <summary>
        /// Creates a new XmlSerializer for T on each call. Deserialize throws
        /// InvalidOperationException when the XML does not fit T, and GetData relies on that to
        /// fall back to ExceptionResponse.
        /// </summary>
        private T DeserializeFromXml<T>(string xml)
        {
            var ser = new XmlSerializer(typeof(T));
            T result;

            using (var reader = new StringReader(xml))
            {
                result = (T)ser.Deserialize(reader);
            }

            return result;
        }

        /// <param name="netAxeptRequest">object containing the details fot the request</param>
        /// <typeparam name="TSend">Send in details</typeparam>
        /// <typeparam name="TReceive">Received details</typeparam>
        /// <returns>new details</returns>
        public NetAxeptResponse<TReceive> GetData<TSend, TReceive>(TSend netAxeptRequest) where TSend : NetAxeptRequest where TReceive : class
        {
            // This wrapper is returned only after an OK reply with a readable body; every other
            // path ends in the null at the bottom.
            var response = new NetAxeptResponse<TReceive>();
            try
            {
                // Sets TLS 1.2 for the whole process before the request is created, so this
                // connection uses it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // For Url "X" with properties A="1 2" and B=null, the loop gives "X?A=1%202&".
                // Null values are skipped, values are escaped, names are used as they are, and a
                // trailing '&' is left on the end.
                var url = string.Format("{0}?", netAxeptRequest.Url);

                // Uses the runtime type, so properties declared on derived request classes are
                // sent too, in the order GetProperties returns them.
                var t = netAxeptRequest.GetType();
                var infos = new List<PropertyInfo>(t.GetProperties());
                foreach (var info in infos)
                {
                    // Url is the base address, so it is kept out of the parameters.
                    if (info.Name != "Url")
                    {
                        var value = info.GetValue(netAxeptRequest, null);
                        if (value != null)
                        {
                            url += string.Format("{0}={1}&", info.Name, Uri.EscapeDataString(value.ToString()));
                        }
                    }
                }

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "text/xml; encoding='utf-8'";
                request.Method = "GET";
                // Logs the full URL, including every parameter value.
                Logger.Msg("BaxiNetAxeptClient.GetData", string.Format("NetAxept request: {0}", url));
                // GetResponse throws WebException for error status codes, so those go to the outer
                // catch and never reach the else branch.
                using (var getresponse = (HttpWebResponse)request.GetResponse())
                {
                    if (getresponse.StatusCode == HttpStatusCode.OK)
                    {
                        var dataStream = getresponse.GetResponseStream();
                        if (dataStream != null)
                        {
                            var reader = new StreamReader(dataStream);

                            // Reads the body into a string once, so it can be logged and then
                            // deserialized a second time if the first attempt fails.
                            var responseFromServer = reader.ReadToEnd();
                            Logger.Msg("BaxiNetAxeptClient.GetData", string.Format("NetAxept response: {0} {1}",
                                Environment.NewLine, XmlUtils.PrettyXml(responseFromServer)));
                        
                            // deserialize xml content
                            try
                            {
                                // Successful tells the caller which property is set: Response when
                                // the body matches TReceive, Exception otherwise.
                                response.Response = DeserializeFromXml<TReceive>(responseFromServer);
                                response.Successful = true;
                            }
                            catch
                            {
                                // Exception response
                                response.Exception =
                                    DeserializeFromXml<ExceptionResponse>(responseFromServer);
                                // If the body is not an ExceptionResponse either, this
                                // deserialization throws, the outer catch logs it, and the method
                                // returns null.
                                response.Successful = false;
                            }

                            return response;
                        }
                    }
                    else
                    {
                        // Non-error codes other than 200, such as 204, are only logged, and the
                        // method returns null.
                        Logger.Msg("BaxiNetAxeptClient.GetData", string.Format("NetAxept response: {0} ", getresponse.StatusDescription));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller gets null and no details.
                Logger.Msg("BaxiNetAxeptClient.GetData", "Error on NetAxept request: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds the query string in the same way as the generic GetData but ignores the reply
        /// body; the result comes from where the service redirects.
        /// </summary>
        public HttpStatusCode GetData(TerminalRequest terminalRequest)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var url = string.Format("{0}?", terminalRequest.Url);

                var t = terminalRequest.GetType();
                var infos = new List<PropertyInfo>(t.GetProperties());
                foreach (var info in infos)
                {
                    if (info.Name != "Url")
                    {
                        var value = info.GetValue(terminalRequest, null);
                        if (value != null)
                        {
                            url += string.Format("{0}={1}&", info.Name, Uri.EscapeDataString(value.ToString()));
                        }
                    }
                }

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "text/xml; encoding='utf-8'";
                request.Method = "GET";
                // Returning the 302 itself keeps its Location header, which holds the outcome.
                request.AllowAutoRedirect = false; // Stop this from following 302s
                // Logs only the base Url, not the parameters.
                Logger.Msg("BaxiNetAxeptClient.GetData", string.Format("NetAxept request: {0}", terminalRequest.Url));

                using (var getresponse = (HttpWebResponse)request.GetResponse())
                {
                    var responseCode = GetResponseCodeFromTerminalResponse(getresponse);
                    Logger.Msg("BaxiNetAxeptClient.GetData", string.Format("NetAxept Terminal response: {0}",responseCode));
                    return responseCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Msg("BaxiNetAxeptClient.GetData", "Error on NetAxept request: " + ex.Message);
            }

            // Any exception, including a WebException for an error status or a malformed Location,
            // becomes InternalServerError.
            return HttpStatusCode.InternalServerError;
        }

        /// <summary>
        /// A Location whose query ends in "&amp;responseCode=OK" gives OK, while
        /// "responseCode=Cancel" or a missing header gives NotFound. The test is a case-sensitive
        /// substring match on the query.
        /// </summary>
        private HttpStatusCode GetResponseCodeFromTerminalResponse(HttpWebResponse response)
        {
            string locationString = response.Headers["Location"];
            if (string.IsNullOrEmpty(locationString)) return HttpStatusCode.NotFound;
            // Location must be an absolute URI; a relative one makes this constructor throw
            // UriFormatException, which the caller turns into InternalServerError.
            Uri locationUri = new Uri(locationString);
            if (locationUri.Query.Contains("responseCode=OK"))
            {
                return HttpStatusCode.OK;
            }
            return HttpStatusCode.NotFound;
        }

        #endregion
    }
}
