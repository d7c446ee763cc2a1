/*
 * Carries an XML document and a broadcast flag from the conversion layer up to listeners.
 */
using System;
using System.Xml;

namespace NetsMessageConverter.Conversion
{
    internal class SendUpEventArgs : EventArgs
    {
        public XmlDocument XmlDocument { get; set; }
        public bool Broadcast { get; set; }

        public SendUpEventArgs()
        {
        }
    }
}
