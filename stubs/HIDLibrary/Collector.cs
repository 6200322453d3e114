// Stand-in for the USB collector, which is a device. Its memory is the text file named by the
// environment variable HID_DEVICE_FILE, one item a line:
//   type basic|tcpip|gprs
//   allowed SERIAL            (the allowed serial list)
//   inrange SERIAL            (a sensor in radio range, for search and pairing)
//   note|today|error|todayerror SERIAL YYYY-MM-DD HH:MM:SS HH:MM:SS BATTERY C0 ... C23
//   clock SECONDS             (the clock last set, as its offset from this machine's time)
//   status|tcpip|gprs1|gprs2 HEX   (a settings page, report bytes 2 to 64)
// Each command reads the file and writes it back when it changes the memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace HIDLibrary
{
    internal static class Collector
    {
        private static readonly object s_Lock = new object();

        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("HID_DEVICE_FILE") ?? "collector.txt"; }
        }

        /// <summary>
        /// Answers one 65-byte report; null when the command gets no answer.
        /// </summary>
        public static byte[] Handle(byte[] report)
        {
            lock (s_Lock)
            {
                List<string> memory = new List<string>(File.ReadAllLines(FilePath));
                string before = String.Join("\n", memory);
                byte[] reply = Answer(report, memory);
                // Written aside and renamed over the file, so that a reader never sees it half
                // written and the collector never looks unplugged.
                if (String.Join("\n", memory) != before)
                {
                    File.WriteAllLines(FilePath + ".tmp", memory.ToArray());
                    File.Replace(FilePath + ".tmp", FilePath, null);
                }
                return reply;
            }
        }

        private static byte[] Answer(byte[] report, List<string> memory)
        {
            byte cmd = report[1];
            byte[] reply = new byte[65];
            reply[1] = cmd;
            List<string> allowed = Items(memory, "allowed");
            List<string> inRange = Items(memory, "inrange");
            List<string> notes = Items(memory, "note");
            List<string> today = Items(memory, "today");
            switch (cmd)
            {
                case 4:
                    Array.Copy(Page(memory, "status"), 2, reply, 2, 63);
                    reply[2] = (byte)today.Count;
                    reply[3] = (byte)(notes.Count & 0xFF);
                    reply[4] = (byte)(notes.Count >> 8);
                    List<string> clock = Items(memory, "clock");
                    DateTime now = DateTime.Now;
                    if (clock.Count > 0)
                        now = now.AddSeconds(Double.Parse(clock[0], CultureInfo.InvariantCulture));
                    reply[59] = (byte)now.Hour;
                    reply[60] = (byte)now.Minute;
                    reply[61] = (byte)now.Second;
                    reply[62] = (byte)now.Day;
                    reply[63] = (byte)now.Month;
                    reply[64] = (byte)(now.Year - 2000);
                    return reply;
                case 5:
                    byte[] status = Page(memory, "status");
                    Array.Copy(report, 5, status, 5, 6);
                    if (report[23] != 0xFF)
                        status[23] = report[23];
                    SetPage(memory, "status", status);
                    if (report[59] != 0xFF)
                    {
                        DateTime set = new DateTime(2000 + report[64], report[63], report[62], report[59], report[60], report[61]);
                        SetItems(memory, "clock", new List<string> { (set - DateTime.Now).TotalSeconds.ToString(CultureInfo.InvariantCulture) });
                    }
                    return reply;
                case 6:
                    return Note(reply, notes, notes.Count, report[2] + (report[3] << 8));
                case 7:
                    return Note(reply, today, today.Count, report[2]);
                case 8:
                    return Note(reply, Items(memory, "error"), notes.Count, report[2] + (report[3] << 8));
                case 9:
                    return Note(reply, Items(memory, "todayerror"), today.Count, report[2]);
                case 10:
                    reply[2] = (byte)allowed.Count;
                    for (int i = 0; i < allowed.Count && i < 10; i++)
                        PutSerial(reply, 3 + i * 4, UInt32.Parse(allowed[i]));
                    return reply;
                case 21:
                    for (int i = 0; i < 15; i++)
                    {
                        int index = (report[2] - 1) * 15 + i;
                        if (index >= 0 && index < allowed.Count)
                            PutSerial(reply, 3 + i * 4, UInt32.Parse(allowed[index]));
                    }
                    return reply;
                case 11:
                    for (int i = 0; i < report[2] && 3 + i * 4 + 3 < report.Length; i++)
                        allowed.Remove(GetSerial(report, 3 + i * 4).ToString());
                    SetItems(memory, "allowed", allowed);
                    return reply;
                case 13:
                    string added = GetSerial(report, 2).ToString();
                    if (!allowed.Contains(added) && allowed.Count < 64)
                        allowed.Add(added);
                    SetItems(memory, "allowed", allowed);
                    return reply;
                case 12:
                    if (inRange.Count == 0)
                        return null;
                    PutSerial(reply, 2, UInt32.Parse(inRange[0]));
                    return reply;
                case 25:
                    if (inRange.Count == 0)
                        return null;
                    if (!allowed.Contains(inRange[0]) && allowed.Count < 64)
                        allowed.Add(inRange[0]);
                    SetItems(memory, "allowed", allowed);
                    return reply;
                case 0x6F:
                    SetItems(memory, "note", new List<string>());
                    SetItems(memory, "error", new List<string>());
                    return reply;
                case 14:
                    List<string> type = Items(memory, "type");
                    string t = type.Count > 0 ? type[0] : "basic";
                    reply[2] = (byte)(t == "tcpip" ? 0xAA : t == "gprs" ? 0xAB : 0);
                    return reply;
                case 15:
                case 16:
                case 17:
                    Array.Copy(Page(memory, PageName(cmd)), 2, reply, 2, 63);
                    return reply;
                case 18:
                case 19:
                case 20:
                    byte[] page = (byte[])report.Clone();
                    byte[] old = Page(memory, PageName(cmd));
                    if (cmd != 20)
                    {
                        Array.Copy(old, 9, page, 9, 4);
                        Array.Copy(old, 27, page, 27, 6);
                    }
                    else
                        for (int i = 2; i < page.Length; i++)
                            if (page[i] == 0xFF) page[i] = 0x00;
                    SetPage(memory, PageName(cmd), page);
                    return reply;
                case 0x80:
                    return reply;
                default:
                    reply[1] = 0x81;
                    return reply;
            }
        }

        private static string PageName(byte cmd)
        {
            return cmd == 15 || cmd == 18 ? "tcpip" : cmd == 16 || cmd == 19 ? "gprs1" : "gprs2";
        }

        /// <summary>
        /// The note at index, in the layout that Record(byte[]) reads; a slot inside the count
        /// with no note is empty (0xFF), an index past the count gets the error reply.
        /// </summary>
        private static byte[] Note(byte[] reply, List<string> items, int slots, int index)
        {
            if (index >= Math.Max(slots, items.Count))
            {
                reply[1] = 0x81;
                return reply;
            }
            for (int i = 2; i < reply.Length; i++)
                reply[i] = 0xFF;
            if (index >= items.Count)
                return reply;
            string[] f = items[index].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            PutSerial(reply, 2, UInt32.Parse(f[0]));
            DateTime day = DateTime.ParseExact(f[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            TimeSpan first = TimeSpan.Parse(f[2], CultureInfo.InvariantCulture);
            TimeSpan last = TimeSpan.Parse(f[3], CultureInfo.InvariantCulture);
            byte[] clock = { (byte)day.Day, (byte)day.Month, (byte)(day.Year - 2000),
                (byte)first.Hours, (byte)first.Minutes, (byte)first.Seconds,
                (byte)last.Hours, (byte)last.Minutes, (byte)last.Seconds, Byte.Parse(f[4]) };
            Array.Copy(clock, 0, reply, 6, clock.Length);
            for (int h = 0; h < 24; h++)
            {
                int c = Int32.Parse(f[5 + h]);
                reply[16 + h * 2] = (byte)(c & 0xFF);
                reply[17 + h * 2] = (byte)(c >> 8);
            }
            return reply;
        }

        private static void PutSerial(byte[] data, int at, uint serial)
        {
            data[at] = (byte)(serial & 0xFF);
            data[at + 1] = (byte)((serial >> 8) & 0xFF);
            data[at + 2] = (byte)((serial >> 16) & 0xFF);
            data[at + 3] = (byte)(serial >> 24);
        }

        private static uint GetSerial(byte[] data, int at)
        {
            return (uint)(data[at] + (data[at + 1] << 8) + (data[at + 2] << 16) + (data[at + 3] << 24));
        }

        /// <summary>
        /// The text after the word of every line that starts with key, in file order.
        /// </summary>
        private static List<string> Items(List<string> memory, string key)
        {
            List<string> items = new List<string>();
            foreach (string line in memory)
            {
                string l = line.Trim();
                if (l.StartsWith(key + " "))
                    items.Add(l.Substring(key.Length + 1).Trim());
            }
            return items;
        }

        /// <summary>
        /// Replaces the lines of key with items, where the first of them stood, or at the end.
        /// </summary>
        private static void SetItems(List<string> memory, string key, List<string> items)
        {
            int at = memory.FindIndex(l => l.Trim().StartsWith(key + " "));
            memory.RemoveAll(l => l.Trim().StartsWith(key + " "));
            if (at < 0 || at > memory.Count)
                at = memory.Count;
            memory.InsertRange(at, items.ConvertAll(i => key + " " + i));
        }

        /// <summary>
        /// A settings page as a 65-byte report, bytes 2 to 64 from its line; zeros when unset.
        /// </summary>
        private static byte[] Page(List<string> memory, string key)
        {
            byte[] page = new byte[65];
            List<string> items = Items(memory, key);
            if (items.Count > 0)
                for (int i = 0; i < 63 && i * 2 + 1 < items[0].Length; i++)
                    page[2 + i] = Byte.Parse(items[0].Substring(i * 2, 2), NumberStyles.HexNumber);
            return page;
        }

        private static void SetPage(List<string> memory, string key, byte[] page)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 2; i < 65; i++)
                sb.Append(page[i].ToString("X2"));
            SetItems(memory, key, new List<string> { sb.ToString() });
        }
    }
}
