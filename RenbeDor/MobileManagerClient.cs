/*
 * Exchanges XML request and reply messages with a remote server over TCP to serve the POS client
 * operations, opening a new connection for each request. Each public operation builds an MmMessage
 * with a message id and the terminal, login and sales point, hands it to Send, and maps the reply
 * into the caller's model types. A null reply from Send covers no data, a timed-out or refused
 * connection, and every other caught error alike. Send puts the UTF-8 XML behind a 24-byte
 * big-endian header and finds the reply's XML through the length field at the same header offset.
 * Every operation except Login, Disconnect, UnlockCheck and Print sets IsServerConnected from
 * whether a reply arrived, and receipt replies are turned into printable rows by Print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenbeDor.Common;
using RenbeDor.Interfaces;
using RenbeDor.Models;
using RenbeDor.Models.PayAtTable;
using RenbeDor.Models.PayAtTable.MobileManager;
using RenbeDor.Models.Messages;

namespace RenbeDor
{
    /// <summary>
    /// Keeps no open connection between calls; only the endpoint, the logger and the two public
    /// flags live across operations.
    /// </summary>
    class MobileManagerClient : IPosClient
    {
        /// <summary>
        /// Fixed at construction; every Send connects a fresh socket to this endpoint and closes it
        /// once the reply is read.
        /// </summary>
        private readonly IPEndPoint _remoteEp;
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Read only by Pay, which copies it into the FreeSale field of the check it sends.
        /// </summary>
        public bool IsFreeSale { get; set; }
        /// <summary>
        /// Starts false and is overwritten after most round trips, so it reflects only the outcome
        /// of the latest request that updates it.
        /// </summary>
        public bool IsServerConnected { get; set; }

        public MobileManagerClient(string server, int port, ILoggingService loggingService)
        {
            _loggingService = loggingService;

            // IPAddress.Parse accepts only a literal address, so a host name throws
            // FormatException here. Send opens an InterNetwork socket, so the address must be IPv4
            // for Connect to succeed.
            _remoteEp = new IPEndPoint(IPAddress.Parse(server), port);

            IsServerConnected = false;
        }

        /// <summary>
        /// Serializes the message, frames it, sends it, reads the framed reply and deserializes it.
        /// Returns null when the server sends nothing, when the socket times out or is refused, or
        /// when any other exception is caught; callers treat null as no answer.
        /// </summary>
        private MmMessage Send(MmMessage message)
        {
            int bytesReceived;
            // Fixed buffer of 215040 bytes. The whole reply, 24-byte header included, is read into
            // it and parsed from it.
            byte[] responseData = new byte[1024 * 210];
            string resp;
            string xmlPayload;


            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // Applies to each Receive call. A timeout raises SocketException with
                    // TimedOut, which is logged and turned into null below.
                    socket.ReceiveTimeout = 5000;
                    socket.Connect(_remoteEp);

                    // UTF8Encoding(false) writes no byte-order mark, so the bytes start with the
                    // XML itself and the length fields count only the document.
                    Encoding UTF8noBOM = new UTF8Encoding(false);
                    xmlPayload = Util.SerializeToXml(message, UTF8noBOM);
                    _loggingService.Debug("MobileManagerClient.Request \n" + xmlPayload);

                    byte[] bytePayload = UTF8noBOM.GetBytes(xmlPayload);
                    // The 24 header bytes come before the XML. For a 100-byte payload the buffer
                    // is 124 bytes and the XML starts at offset 24.
                    byte[] data = new byte[bytePayload.Length + 24];

                    //magic constant of 241
                    data[0] = 241;
                    data[1] = 241;
                    data[2] = 241;
                    // BitConverter gives bytes in machine order, so each int field below is
                    // reversed on little-endian hosts and always goes out most significant byte
                    // first. For a 100-byte payload the field at offset 4 holds 116, sent as 00 00
                    // 00 74.
                    data[3] = 0x08;

                    //write MessageInfo length
                    Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(bytePayload.Length + 16).Reverse().ToArray() : BitConverter.GetBytes(bytePayload.Length + 16).ToArray(), 0, data, 4, 4);

                    //Version
                    Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(20000).Reverse().ToArray() : BitConverter.GetBytes(20000).ToArray(), 0, data, 8, 4);

                    //timesent
                    Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(0).Reverse().ToArray() : BitConverter.GetBytes(0).ToArray(), 0, data, 12, 4);


                    //MessageType   
                    Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(1).Reverse().ToArray() : BitConverter.GetBytes(1).ToArray(), 0, data, 16, 4);


                    //write XML length
                    Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(bytePayload.Length).Reverse().ToArray() : BitConverter.GetBytes(bytePayload.Length).ToArray(), 0, data, 20, 4);

                    // The finished header is four fixed lead bytes, then five big-endian ints at
                    // offsets 4, 8, 12, 16 and 20. The one at offset 20 is the XML length, and it
                    // is also where the reply's length is read.
                    Array.Copy(bytePayload, 0, data, 24, bytePayload.Length);

                    // Send message.
                    socket.Send(data);
                    // Receive response. A reply may come in several reads, so reading goes on
                    // until the header and the XML length it gives are in, or the server closes.
                    bytesReceived = 0;
                    // Holds the byte count of the latest Receive; a zero means the server closed
                    // its side.
                    int read;
                    // Ends when the server closes or when the 24-byte header and the XML length it
                    // announces are both in. A reply announcing 500 bytes of XML needs 524 bytes
                    // in total. Until 24 bytes have arrived, the length field is not read.
                    do
                    {
                        // Each read appends after the bytes already received, into the space left
                        // in the buffer, so a reply split over several packets ends up contiguous.
                        read = socket.Receive(responseData, bytesReceived, responseData.Length - bytesReceived, SocketFlags.None);
                        bytesReceived += read;
                    }
                    while (read > 0 && (bytesReceived < 24 || bytesReceived < 24 + IPAddress.NetworkToHostOrder(BitConverter.ToInt32(responseData, 20))));
                    // Both directions are shut down only after the whole reply has been read. Any
                    // exception here falls to the catch blocks below.
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }

                // A connection that closes without sending a byte gives null rather than an
                // attempt to parse an empty buffer.
                if (bytesReceived > 0)
                {
                    // Decodes the same big-endian field at offset 20 again, this time by reversing
                    // the four bytes by hand. The XML is then read from offset 24 for exactly that
                    // many bytes.
                    var messageLength = BitConverter.IsLittleEndian ? BitConverter.ToInt32(responseData.Skip(20).Take(4).Reverse().ToArray(), 0) : BitConverter.ToInt32(responseData.Skip(20).Take(4).ToArray(), 0);
                    resp = Encoding.UTF8.GetString(responseData, 24, messageLength);

                    _loggingService.Debug("MobileManagerClient.Response \n" + resp);
                    // Turns the reply XML back into an MmMessage; all the operations read Status
                    // and Data from it.
                    return Util.DeserializeXml<MmMessage>(resp);
                }
                else
                {
                    return null;
                }
            }
            catch (SocketException ex)
            {
                // Only the TimedOut and ConnectionRefused codes are logged here. Any other socket
                // error code leaves this block silently and reaches the final return null.
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    _loggingService.Debug("MobileManagerClient.Error Socket timeout error ss\n" + ex);
                    return null;
                }
                if (ex.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    _loggingService.Debug("MobileManagerClient.Error Socket connection refused  \n" + ex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Covers serialization, framing and XML parsing errors as well; the exception is
                // logged and the method still returns null.
                _loggingService.Debug("Error sending message to MobileManager  \n" + ex);
            }

            return null;
        }

        /// <summary>
        /// Makes no server round trip. It returns success code "00" with an empty session id, so
        /// nothing later depends on a session from this client.
        /// </summary>
        public LoginResponse Login(string operatorId, string terminalId)
        {
            return new LoginResponse
            {
                RespCode = "00",
                RespText = string.Empty,
                SessionId = string.Empty
            };
        }

        /// <summary>
        /// Like Login, no server round trip: the interface opens no session, so there is none to
        /// close, and the logout is reported as accepted with code "00".
        /// </summary>
        public DisconnectResponse Disconnect(string userId, string terminalId, string sessionId)
        {
            return new DisconnectResponse { RespCode = "00", RespText = string.Empty };
        }

        /// <summary>
        /// Asks for the checks of the login and sales point with the table-number search order but
        /// without a table, which lists them all. Returns null when there is no reply or the reply
        /// holds no checks.
        /// </summary>
        public IList<CheckInfo> GetChecksByTable(string login, string salesPoint, string terminalId, string currCode)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Checks,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    User = new MmUser
                    {
                        Login = login,
                        SalesPoint = salesPoint,
                        SearchOrder = MmSearchOrder.TableNumber
                    }
                }
            });

            // A reply of any content counts as connected, even one without checks.
            IsServerConnected = response != null;

            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Length > 0)
            {
                // The ChecksOrder setting chooses sorting. When it is positive the list is ordered
                // by Id as strings, so ids "10" and "9" come out as "10" before "9". Otherwise the
                // server's order is kept.
                if (OnePayAtTable.Instance.GetSettingsObject<int>("ChecksOrder") > 0)
                {
                    // A Return transaction type becomes "Refund"; every other type becomes
                    // "Purchase". Amount and receipt number are passed on as their string forms.
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).OrderBy(s => s.Id).ToList();
                }
                else
                {
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).ToList();
                }
            }
            return null;
        }

        /// <summary>
        /// Same request as GetChecksByTable, plus the table number as text. When nothing is found
        /// it returns an empty list rather than null.
        /// </summary>
        public IList<CheckInfo> GetCheckByTableNumber(string login, string salesPoint, int tableNo, string terminalId, string currCode, string checkId, string SessionID)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Checks,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    User = new MmUser
                    {
                        Login = login,
                        Table = tableNo.ToString(),
                        SalesPoint = salesPoint,
                        SearchOrder = MmSearchOrder.TableNumber
                    }
                }
            });

            // Stays empty and is returned both when there is no reply and when the reply has no
            // checks.
            var checkList = new List<CheckInfo>();

            IsServerConnected = response != null;

            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Length > 0)
            {
                // Same ChecksOrder rule as GetChecksByTable, so with a positive setting ids are
                // ordered as strings.
                if (OnePayAtTable.Instance.GetSettingsObject<int>("ChecksOrder") > 0)
                {
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).OrderBy(s => s.Id).ToList();                    
                }
                else
                {
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).ToList();
                }
            }
            return checkList;
        }

        /// <summary>
        /// Requests the printable receipt of one check. The request carries the check id and a
        /// single empty MmReceipt, and the reply's receipt lines go through Print.
        /// </summary>
        public PrintMsg GetECRReceipt(string login, string salesPoint, string terminalId, string checkId, string printData)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Receipt,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    Checks = new[]
                    {
                        new MmCheck
                        {
                            ChkId = checkId
                        }
                    },
                    ReceiptLines = new[]
                    {
                        new MmReceipt()
                    }
                }
            });

            IsServerConnected = response != null;

            // A missing reply and a reply without Data are both logged and give null, so the
            // caller cannot tell them apart.
            if (response == null || response.Data == null)
            {
                _loggingService.Debug("MobileManagerClient.Error response or response data is null at GetECRReceipt  \n" + response);
                return null;
            }

            // Print also returns null when the reply has no receipt lines.
            return Print(response.Data.ReceiptLines);
        }

        /// <summary>
        /// Asks the server to lock one check. Returns false when there is no reply and otherwise
        /// true only when Status.Result is 0.
        /// </summary>
        public bool LockCheck(string login, string salesPoint, string terminalId, string checkId)
        {

            var response = Send(new MmMessage
            {
                Id = MmMessageId.Lock,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    Checks = new[]
                    {
                        new MmCheck
                        {
                            ChkId = checkId
                        }
                    }
                }
            });

            IsServerConnected = response != null;

            if (response == null)
                return false;

            // Any nonzero Result counts as a refused lock.
            return response.Status.Result == 0;
        }

        /// <summary>
        /// Same request shape as LockCheck with the UnLock message id and the same
        /// true-only-on-zero result. Unlike LockCheck, it leaves IsServerConnected as it was.
        /// </summary>
        public bool UnlockCheck(string login, string salesPoint, string terminalId, string checkId)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.UnLock,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    Checks = new[]
                    {
                        new MmCheck
                        {
                            ChkId = checkId
                        }
                    }
                }
            });

            if (response == null)
                return false;

            return response.Status.Result == 0;
        }

        /// <summary>
        /// Lists checks with the check-name search order and gives null when none come back.
        /// </summary>
        public IList<CheckInfo> GetChecksByName(string login, string salesPoint, string terminalId, string currCode, string checkName)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Checks,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    User = new MmUser
                    {
                        Login = login,
                        SalesPoint = salesPoint,
                        SearchOrder = MmSearchOrder.CheckName
                    }
                }
            });

            IsServerConnected = response != null;

            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Length > 0)
            {
                // With a positive ChecksOrder the checks are sorted by Text rather than by Id. The
                // default string comparer puts checks with a null Text first.
                if (OnePayAtTable.Instance.GetSettingsObject<int>("ChecksOrder") > 0)
                {
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).OrderBy(t => t.Text).ToList();
                }
                else
                {
                    return response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        Text = x.Text,
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).ToList();
                }
            }
            return null;

        }

        /// <summary>
        /// Searches by check number, sent as CheckIdNbr with the CheckNumber search order. It
        /// returns one check, or null when none come back, and does not copy Text.
        /// </summary>
        public CheckInfo GetCheckById(string login, string salesPoint, string terminalId, string currCode, string checkNumber, string SessionID)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Checks,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    User = new MmUser
                    {
                        Login = login,
                        SalesPoint = salesPoint,
                        CheckIdNbr = checkNumber,
                        SearchOrder = MmSearchOrder.CheckNumber
                    }
                }
            });

            IsServerConnected = response != null;

            CheckInfo check = null;
            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Length > 0)
            {

                // When several checks match and ChecksOrder is positive, the lowest Id in string
                // order wins. For ids "12" and "3" that is "12". Otherwise the first check of the
                // reply is taken.
                if (OnePayAtTable.Instance.GetSettingsObject<int>("ChecksOrder") > 0)
                {

                    check = response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).OrderBy(s => s.Id).FirstOrDefault();
                }
                else
                {
                    check = response.Data.Checks.Select(x => new CheckInfo
                    {
                        Id = x.ChkId.ToString(),
                        ReceiptNo = x.ReceiptNro.ToString(),
                        PaymentDue = x.Amount.ToString(),
                        CurrencyCode = x.CurrencyCode,
                        TransactionType = x.TransactionType == MmTransactionType.Return ? "Refund" : "Purchase"
                    }).FirstOrDefault();
                }
            }
            return check;
        }

        /// <summary>
        /// Sends a payment for one check and reports whether the server accepted it and how much is
        /// still due. Values from localMode, when given, override the defaults for tip, surcharge,
        /// total, issuer and archive id.
        /// </summary>
        public PaymentStatus Pay(string login, string salesPoint, string terminalId, string currCode,
           string checkId, string amount, string customerReceipt, string controlReceipt, string transType, string financialStatus = "1",
           LocalMode localMode = null, string SessionID = null, string EntryMode = null, string ReceiptNro = null, int SequnceNbr = 1)
        {

            // sBoxId ends as null when any level of the od.xfer2ecr.sbox.id path is missing from
            // the JSON. It stays empty when there is no localMode or no optional data, and both
            // cases send an empty StoreBoxAuthToken.
            var sBoxId = string.Empty;
            if (localMode != null)
            {
                var optionalData = localMode.OptionalData;
                if (!string.IsNullOrWhiteSpace(optionalData))
                {
                    var json = Newtonsoft.Json.Linq.JObject.Parse(optionalData);
                    sBoxId = json["od"] == null ? null : json["od"]["xfer2ecr"] == null ? null : json["od"]["xfer2ecr"]["sbox"] == null ? null : json["od"]["xfer2ecr"]["sbox"]["id"] == null ? null : json["od"]["xfer2ecr"]["sbox"]["id"].ToString();
                }
            }

            var response = Send(new MmMessage
            {
                Id = MmMessageId.Pay,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },

                Data = new MmData
                {
                    Checks = new[]
                        {
                            new MmCheck
                            {
                                // Concatenates the receipt number with the sequence padded to two
                                // digits. ReceiptNro "1234" with SequnceNbr 3 gives "123403", and
                                // 12 gives "123412". A null ReceiptNro concatenates as empty,
                                // giving "03".
                                TransactionNbr = ReceiptNro + SequnceNbr.ToString().PadLeft(2, '0'),
                                ChkId = checkId,
                                Amount = amount,
                                Tip = localMode != null && localMode.TipAmount != "0" ? localMode.TipAmount : "0",
                                Surcharge = localMode != null && localMode.SurchargeAmount != "0" ? localMode.SurchargeAmount : "0",
                                Total = localMode == null ? amount : Convert.ToInt32(localMode.TotalAmount).ToString(),
                                IssuerId = localMode != null && localMode.IssuerID != "" ? localMode.IssuerID : OnePayAtTable.Instance.GetSettingsObject<int>("IssuerId").ToString(),
                                ArchiveId = localMode != null && localMode.StanAuth != "" ? localMode.StanAuth : DateTime.Now.ToString("yyyyMMddHHmmss"),
                                FinancialStatus = financialStatus,
                                StoreBoxAuthToken = string.IsNullOrWhiteSpace(sBoxId) ? string.Empty : sBoxId,
                                UnLock = true,
                                FreeSale = IsFreeSale,
                                TransactionType = transType == "01" ? MmTransactionType.Purchase : MmTransactionType.Return,
                                CurrencyCode = currCode,
                                Discount = "0",
                                DenyBonus = "0"
                            }
                        },
                    CustomerReceipt = new MmReceipt
                    {
                        ReceiptLine = !string.IsNullOrEmpty(customerReceipt) ? customerReceipt.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)  : new string[0]
                    },
                    ControlReceipt = new MmReceipt
                    {
                        ReceiptLine = !string.IsNullOrEmpty(controlReceipt) ? controlReceipt.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries) : new string[0]
                    }
                }
            });

            // Stays 0 when the reply carries no checks, so a missing AmountDue reads as nothing
            // due.
            int amtDue = 0;

            IsServerConnected = response != null;

            if (response == null)
            {
                return null;
            }

            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Any())
            {
                amtDue = Convert.ToInt32(response.Data.Checks.First().AmountDue);
            }

            // Success follows Status.Result being 0. AmountDue comes from the first returned check
            // only.
            return new PaymentStatus
            {
                Success = response.Status.Result == 0,
                AmountDue = amtDue
            };
        }

        /// <summary>
        /// Differs from the other overload only in the order of SessionID and localMode. It
        /// forwards to that overload, passing null for SessionID and EntryMode.
        /// </summary>
        public PaymentStatus Pay(string login, string salesPoint, string terminalId, string currCode, string checkId, string amount, string customerReceipt, string controlReceipt, string transType, string financialStatus = "1", string SessionID = null, LocalMode localMode = null, string ReceiptNro = null, int SequnceNbr = 1)
        {
            return Pay(login, salesPoint, terminalId, currCode, checkId, amount, customerReceipt, controlReceipt, transType, financialStatus, localMode, null, null, ReceiptNro, SequnceNbr);

        }
        
        /// <summary>
        /// Sends a ChangeAmount request built from the card data: the card number, the issuer id
        /// and the mid of loyaltyinfo2. Returns null when there is no reply.
        /// </summary>
        public ChangeAmountResponse ChangeAmount(string login, string salesPoint, string terminalId, string currCode, string checkId, string amount, CardInfoMessageDefinition cardInfoMsg, string SessionID = null, string ReceiptNro = null)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.ChangeAmount,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    Checks = new[]
                     {
                            new MmCheck
                            {
                                // ExpiryDate and BANExpiryDate are always "9999", Action is "1"
                                // and UsageName is "BONUS". Only the check id, amount and card
                                // fields vary.
                                ChkId = checkId,
                                OriginalAmount = amount,
                                TransactionType = MmTransactionType.Purchase,
                                Pan = cardInfoMsg.pan,
                                ExpiryDate = "9999",
                                IssuerId = cardInfoMsg.issid,
                                Action = "1",
                                Ban = cardInfoMsg.loyaltyinfo2.mid,
                                BANExpiryDate = "9999",
                                UsageName = "BONUS",
                                AdditionalInfo = ""
                            }
                        }
                }
            });

            IsServerConnected = response != null;

            var newAmount = 0;
            var InfoText = "";
            if (response == null)
            {
                return null;
            }

            // An empty InfoText from the server is replaced with a default text.
            if (response != null && response.Data != null && response.Data.Checks != null && response.Data.Checks.Any())
            {
                // Only the first returned check is read. When the reply has no checks, NewAmount
                // stays 0 and InfoText stays empty.
                newAmount = Convert.ToInt32(response.Data.Checks.First().NewAmount);
                InfoText = response.Data.Checks.First().InfoText;
                if (InfoText == null || InfoText == "")
                {
                    InfoText = "DISCOUNT0,38€";
                }
            }

            return new ChangeAmountResponse
            {
                Success = response.Status.Result == 0,
                NewAmount = newAmount,
                InfoText = InfoText
            };
        }

        /// <summary>
        /// Requests the pre-receipt of one check. Unlike the other requests, its Info carries no
        /// SequenceRef. It gives null for no reply, no Data, or no receipt lines.
        /// </summary>
        public PrintMsg GetPreCheck(string login, string salesPoint, string terminalId, string checkId, string SessionID = null, string printData = null)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.PreReceipt,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                },
                Data = new MmData
                {
                    Checks = new[]
                    {
                        new MmCheck
                        {
                             ChkId = checkId
                        }
                    },
                    ReceiptLines = new[]
                    {
                        new MmReceipt()
                    }
                }
            });

            IsServerConnected = response != null;

            if (response == null || response.Data == null)
                return null;

            return Print(response.Data.ReceiptLines);
        }

        /// <summary>
        /// Turns server receipt lines into printer rows, one row per line, followed by three blank
        /// rows. Returns null when there are no lines.
        /// </summary>
        public PrintMsg Print(MmReceipt[] receiptLines)
        {
            if (receiptLines == null || receiptLines.Length == 0)
                return null;

            Rows[] LastRows = new Rows[3];//Last three rows should be blank as we are delisting last few rows from receipt
            // Sized for every receipt line plus the blank rows, so 10 receipt lines give 13 rows.
            Rows[] Rows = new Rows[receiptLines.Length + LastRows.Length];

            int count = 0;
            Rows row = new Rows();
            for (int i = 0; i < LastRows.Length; i++)
            {
                row = new Rows() { Type = "txt", data = "  ", Align = "center" };
                LastRows[i] = row;
            }

            PrintMsg printMsg = new PrintMsg();

            if (receiptLines != null && receiptLines.Length > 0)
            {
                for (int i = 0; i < receiptLines.Length; i++)
                {
                    // Branches are checked in order: double height or width first, then condensed,
                    // then normal, so a line with both double and condensed flags takes the first
                    // branch. In every branch a bold line is only trimmed, while other lines have
                    // "€" replaced by "EUR" and the Unicode replacement character removed before
                    // trimming, so "  12,50 €  " becomes "12,50 EUR". Flag values match "TRUE" in
                    // any letter case.
                    if ((receiptLines[i].DoubleHeigth != null && receiptLines[i].DoubleHeigth.ToUpper() == "TRUE") || (receiptLines[i].DoubleWidth != null && receiptLines[i].DoubleWidth.ToUpper() == "TRUE"))
                    {
                        // If we get doublewidth or doubleheigth we cannot print both at a time so making doublewidth and bold as true
                        // If double height is true the font should be bold
                        // If double width is true we need to ensure that width should be proportional in order to display perperly.
                        row = new Rows()
                        {
                            Type = "txt",
                            data = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? receiptLines[i].Text.Trim() : receiptLines[i].Text.Replace("€", "EUR").Replace("�", "").TrimEnd().TrimStart(),
                            Align = "center",
                            Font = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? "bold" : "large",
                            Width = "prop"
                        };
                    }
                    else if (receiptLines[i].Condenced != null && receiptLines[i].Condenced.ToUpper() == "TRUE")
                    {
                        // If we get condensed to true we need to check if we need bold = true, bold should be true customer receipt if not for control receipt
                        row = new Rows()
                        {
                            Type = "txt",
                            data = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? receiptLines[i].Text.Trim() : receiptLines[i].Text.Replace("€", "EUR").Replace("�", "").TrimEnd().TrimStart(),
                            Align = "left",
                            Font = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? "small" : "small", // Right now support for condensed and bold is not there, temporarily making it small for both cases.
                            Width = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? "fix" : "fix" // Right now support for condensed and bold is not there, temporarily making it small for both cases
                        };
                    }
                    else
                    {
                        // Bold should be taken from the received value.
                        // Fix width will be taken for next lines in the receipt to be aligned properly.
                        // Prop width will be taken for the normal text 
                        row = new Rows()
                        {
                            Type = "txt",
                            data = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? receiptLines[i].Text.Trim() : receiptLines[i].Text.Replace("€", "EUR").Replace("�", "").TrimEnd().TrimStart(),
                            Align = "left",
                            Font = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? "bold" : "normal",
                            Width = receiptLines[i].Bold != null && receiptLines[i].Bold.ToUpper() == "TRUE" ? "prop" : "prop"
                        };
                    }
                    // count advances with i, so receipt rows fill indexes 0 to n-1 and the blank
                    // rows start at index n.
                    Rows[count++] = row;
                }
                // We will be adding last three blank rows to the array as we are delisting last 3 rows in reciept.
                LastRows.CopyTo(Rows, receiptLines.Length);
                // The print message is stamped as version "1.0" and carries all rows, blank ones
                // included.
                printMsg = new PrintMsg
                {
                    PM = new PrintMessageDefinition
                    {
                        Ver = "1.0",
                        Rows = Rows
                    }
                };
                return printMsg;
            }
            return null;
        }

        /// <summary>
        /// Asks for the loyalty data of one check and returns null when there is no reply.
        /// </summary>
        public LoyaltyRequestStatus LoyaltyRequest(string login, string salesPoint, string terminalId, string checkId, string SessionID = null)
        {
            var response = Send(new MmMessage
            {
                Id = MmMessageId.Loyalty,
                Direction = MmDirection.Request,
                Sender = OnePayAtTable.Instance.EcrId,
                Info = new MmInfo
                {
                    Terminal = terminalId,
                    Login = login,
                    SalesPoint = salesPoint,
                    SequenceRef = terminalId
                },
                Data = new MmData
                {
                    Checks = new[]
                        {
                            new MmCheck
                            {
                                ChkId = checkId
                            }
                        }
                }
            });

            int loyaltyAmount = 0;

            IsServerConnected = response != null;

            if (response == null)
            {
                return null;
            }

            // A reply without checks leaves the check's loyalty values empty.
            var check = response.Data != null && response.Data.Checks != null ? response.Data.Checks.FirstOrDefault() : null;
            if (check != null)
            {
                // Only the first returned check is read; without one the loyalty amount stays 0.
                loyaltyAmount = Convert.ToInt32(check.LoyaltyAmount);
            }

            // Success follows Status.Result being 0. The check, issuer and BAN fields are null
            // when the reply held no check.
            return new LoyaltyRequestStatus
            {
                Success = response.Status.Result == 0,
                CheckChkID = check?.ChkId,
                IssuerID = check?.IssuerId,
                BAN = check?.Ban,
                BANExpiryDate = check?.BANExpiryDate,
                LoyaltyAmount = loyaltyAmount
            };
        }
    }
}
