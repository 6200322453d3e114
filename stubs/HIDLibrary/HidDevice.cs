// Stand-in for the HIDLibrary package, which no registry here serves. It holds only what
// SyrevexHID calls. The USB collector behind it is the stand-in in Collector.cs, plugged in while
// the file named by HID_DEVICE_FILE exists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace HIDLibrary
{
    public class HidDevices
    {
        /// <summary>
        /// One device while the collector's memory file exists, none otherwise.
        /// </summary>
        public static HidDevice[] Enumerate(int vendorId, int productId)
        {
            if (File.Exists(Collector.FilePath))
                return new HidDevice[] { new HidDevice() };
            return new HidDevice[0];
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success
        }

        public byte[] Data;
        public ReadStatus Status;

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }
    }

    public class HidDevice
    {
        public delegate void InsertedEventHandler();
        public delegate void RemovedEventHandler();
        public delegate void ReadCallback(HidDeviceData data);
        public delegate void WriteCallback(bool success);

        public event InsertedEventHandler Inserted;
        public event RemovedEventHandler Removed;

        private readonly Queue<byte[]> m_Replies = new Queue<byte[]>();
        private readonly Queue<ReadCallback> m_Readers = new Queue<ReadCallback>();
        private Timer m_Monitor;
        private bool m_WasConnected;
        private bool m_IsOpen;

        public bool IsConnected
        {
            get { return File.Exists(Collector.FilePath); }
        }

        public bool IsOpen
        {
            get { return m_IsOpen; }
        }

        public void Open()
        {
            m_IsOpen = IsConnected;
        }

        /// <summary>
        /// Watches the memory file: Removed when it goes away, Inserted when it comes back.
        /// </summary>
        public bool MonitorDeviceEvents
        {
            get { return m_Monitor != null; }
            set
            {
                if (value && m_Monitor == null)
                {
                    m_WasConnected = IsConnected;
                    m_Monitor = new Timer(CheckConnection, null, 100, 100);
                }
                else if (!value && m_Monitor != null)
                {
                    m_Monitor.Dispose();
                    m_Monitor = null;
                }
            }
        }

        private void CheckConnection(object state)
        {
            bool connected = IsConnected;
            if (connected == m_WasConnected)
                return;
            m_WasConnected = connected;
            if (connected)
            {
                if (Inserted != null) Inserted();
            }
            else
            {
                lock (m_Replies) m_Replies.Clear();
                if (Removed != null) Removed();
            }
        }

        /// <summary>
        /// The collector handles the report on a background thread; the callback comes first, the
        /// reply is queued after it.
        /// </summary>
        public void Write(byte[] report, WriteCallback callback)
        {
            byte[] data = (byte[])report.Clone();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A USB round trip takes a few milliseconds.
                Thread.Sleep(5);
                if (!IsConnected)
                {
                    callback(false);
                    return;
                }
                byte[] reply = Collector.Handle(data);
                callback(true);
                if (reply == null)
                    return;
                lock (m_Replies) m_Replies.Enqueue(reply);
                Dispatch();
            });
        }

        /// <summary>
        /// The next queued reply goes to the callback on a background thread.
        /// </summary>
        public void Read(ReadCallback callback)
        {
            lock (m_Replies) m_Readers.Enqueue(callback);
            Dispatch();
        }

        private void Dispatch()
        {
            lock (m_Replies)
            {
                while (m_Replies.Count > 0 && m_Readers.Count > 0)
                {
                    HidDeviceData data = new HidDeviceData(m_Replies.Dequeue(), HidDeviceData.ReadStatus.Success);
                    ReadCallback reader = m_Readers.Dequeue();
                    ThreadPool.QueueUserWorkItem(delegate { reader(data); });
                }
            }
        }
    }
}
