/*
 * Wraps a conversion layer behind an XML-in, XML-out interface. Input queues a document down to
 * the layer and then flushes the queue. Documents the layer sends up arrive through OnSendUp and
 * are passed on to OnOutput subscribers with their broadcast flag. The layer is created in the
 * constructor and set to null on Dispose, so no member that reaches it can be used after that.
 */
using System;
using System.Xml;
using BBS.BAXI;
using NetsMessageConverter.Conversion;

namespace NetsMessageConverter
{
    public delegate void OutputEventHandler(MessageConverter converter, XmlDocument outputXml, bool broadcast);

    public class MessageConverter : IDisposable
    {

        #region Events

        public event OutputEventHandler OnOutput;

        #endregion

        public bool IsTerminalConnected { get; set; }
        public string TerminalID { get; set; }
        public bool IsPayAtTable { get; set; }

        private ConversionLayer conversionLayer = null;

        public BaxiCtrl BaxiCtrl { get { return conversionLayer.Baxi; } }

        public MessageConverter()
        {
            conversionLayer = new ConversionLayer();
            // This subscription routes every document the layer sends up through Output.
            conversionLayer.OnSendUp += OnSendUp;
        }

        private void OnSendUp(object sender, SendUpEventArgs e)
        {
            Output(e.XmlDocument, e.Broadcast);
        }

        public void Input(XmlDocument xml)
        {
            conversionLayer.SendDownQueue(xml);
            conversionLayer.FlushQueue();
        }

        public void Output(XmlDocument xml, bool broadcast)
        {
            // With no subscribers, or after ClearOutput or Dispose, the document is dropped
            // without any error.
            if (OnOutput != null) OnOutput(this,xml,broadcast);
        }

        /// <summary>
        /// The empty-string defaults for ecrid and terminalId are passed to the layer as they are.
        /// </summary>
        public void RaiseError(int code, string message, string ecrid ="", string terminalId = "")
        {
            conversionLayer.RaiseError(code, message, ecrid,terminalId);
        }

        public void ClearOutput()
        {
            OnOutput = null;
        }

        public void Dispose()
        {
            OnOutput = null;
            conversionLayer.Dispose();
            conversionLayer = null;
        }
    }
}
