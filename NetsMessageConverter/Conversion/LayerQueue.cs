using System;
using System.Collections.Concurrent;
using System.Xml;

namespace NetsMessageConverter.Conversion
{
    /// <summary>
    /// One queue a direction: requests wait to go down to the terminal library, replies wait to go
    /// up to MessageConverter. FlushQueue drains both; it may be called again from inside SendDown or
    /// SendUp and from the library's event threads, and each message leaves its queue exactly once.
    /// </summary>
    internal abstract class LayerQueue
    {
        private readonly ConcurrentQueue<XmlDocument> _downQueue = new ConcurrentQueue<XmlDocument>();
        private readonly ConcurrentQueue<Tuple<XmlDocument, bool>> _upQueue = new ConcurrentQueue<Tuple<XmlDocument, bool>>();

        public void SendDownQueue(XmlDocument xml)
        {
            _downQueue.Enqueue(xml);
        }

        protected void SendUpQueue(XmlDocument xml, bool broadcast = false)
        {
            _upQueue.Enqueue(Tuple.Create(xml, broadcast));
        }

        public void FlushQueue()
        {
            XmlDocument down;
            while (_downQueue.TryDequeue(out down))
            {
                SendDown(down);
            }
            Tuple<XmlDocument, bool> up;
            while (_upQueue.TryDequeue(out up))
            {
                SendUp(up.Item1, up.Item2);
            }
        }

        protected abstract void SendDown(XmlDocument xml);

        protected abstract void SendUp(XmlDocument xml, bool broadcast);
    }
}
