// Stand-in for the USB HID library (namespace HidLibrary) that the collector code calls.
// It is not the real library and talks to no device. A stand-in collector is present only when
// the environment variable HIDLIBRARY_REPLIES names a text file of reply reports: one report a
// line, bytes in hex separated by spaces, padded with zeros to 65 bytes; blank lines and lines
// starting with '#' are skipped. Each command written is answered by the next reply of the file
// and is logged as a hex line to the same path plus ".sent". A line REMOVED unplugs the collector
// once the reply before it has been handled. With no file named, Enumerate finds nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static HidDevice[] Enumerate(int vendorId, int productId)
        {
            string replies = Environment.GetEnvironmentVariable("HIDLIBRARY_REPLIES");
            if (string.IsNullOrEmpty(replies) || !File.Exists(replies))
                return new HidDevice[0];
            return new[] { new HidDevice(replies) };
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus { Success, NotConnected }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
    }

    public class HidDevice
    {
        public delegate void ReadCallback(HidDeviceData data);
        public delegate void WriteCallback(bool success);
        public delegate void InsertedEventHandler();
        public delegate void RemovedEventHandler();

        public event InsertedEventHandler Inserted;
        public event RemovedEventHandler Removed;

        private readonly string sentLog;
        private readonly Queue<string> replies;
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        internal HidDevice(string replyFile)
        {
            sentLog = replyFile + ".sent";
            replies = new Queue<string>(File.ReadAllLines(replyFile)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            IsConnected = true;
            // Replies are handed over one at a time on the device's own thread, after a short
            // delay like a USB round trip, so a handler may write the next command.
            new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) { Thread.Sleep(20); a(); } }) { IsBackground = true }.Start();
        }

        public bool IsOpen { get; private set; }
        public bool IsConnected { get; private set; }
        public bool MonitorDeviceEvents { get; set; }

        public void Open()
        {
            IsOpen = IsConnected;
        }

        public void Write(byte[] data, WriteCallback callback)
        {
            File.AppendAllText(sentLog, string.Join(" ", data.Select(b => b.ToString("X2"))) + Environment.NewLine);
            callback(IsConnected);
        }

        public void Read(ReadCallback callback)
        {
            work.Add(() =>
            {
                // A read on a collector that is gone fails; one with no reply left stays silent.
                Unplug();
                if (!IsConnected)
                    callback(new HidDeviceData(new byte[65], HidDeviceData.ReadStatus.NotConnected));
                if (!IsConnected || replies.Count == 0)
                    return;
                byte[] report = new byte[65];
                string[] hex = replies.Dequeue().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < hex.Length && i < report.Length; i++)
                    report[i] = Convert.ToByte(hex[i], 16);
                callback(new HidDeviceData(report, HidDeviceData.ReadStatus.Success));
                Unplug();
            });
        }

        // Unplugs the collector when the next line of the file is REMOVED.
        private void Unplug()
        {
            if (replies.Count == 0 || replies.Peek() != "REMOVED" || !IsConnected)
                return;
            replies.Dequeue();
            IsConnected = false;
            IsOpen = false;
            if (MonitorDeviceEvents && Removed != null) Removed();
        }
    }
}
