/*
 * Records timed text items for one source in a linked list that readers page through by node. A
 * reader calls Get once and then passes the node it got back to GetUpdates, so each poll gives
 * only the items added since. Every access to the list and the file holds a lock on the list, so
 * threads that log and a reader can share one feeder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belvitec.Library
{
    public enum LogMode
    {
        /// <summary>
        /// This is the only mode, so every feeder also echoes its items to the console.
        /// </summary>
        ConsolePlusFile
    }

    public enum LogLevel
    {
        Info,
        Warn,
        Error,
        Critical
    }

    public class LogItem
    {
        public DateTime Time { get; set; }
        public string Source { get; set; }
        public string Value { get; set; }
        public LogLevel Level { get; set; }
    }

    /// <summary>
    /// Keeps every logged item in order for the window to read back, and in ConsolePlusFile mode
    /// also writes each item to the console and to the file that NewFile opened.
    /// </summary>
    public class LogFeeder
    {
        private readonly string source;
        private readonly LogMode mode;
        /// <summary>
        /// Nothing removes items from the list, so a node that Get or GetUpdates handed out stays
        /// valid for later calls.
        /// </summary>
        private readonly LinkedList<LogItem> items = new LinkedList<LogItem>();
        /// <summary>
        /// The file is null until NewFile and again after CloseFile, and items logged while it is
        /// null go only to the list and the console.
        /// </summary>
        private StreamWriter file;

        public LogFeeder(string source, LogMode mode)
        {
            this.source = source;
            this.mode = mode;
        }

        public void Info(string text) { Add(LogLevel.Info, text); }
        public void Warn(string text) { Add(LogLevel.Warn, text); }
        public void Error(string text) { Add(LogLevel.Error, text); }
        public void Critical(string text) { Add(LogLevel.Critical, text); }
        public void Exception(Exception ex) { Add(LogLevel.Error, ex.ToString()); }

        private void Add(LogLevel level, string text)
        {
            LogItem item = new LogItem { Time = DateTime.Now, Source = source, Value = text, Level = level };
            lock (items)
            {
                items.AddLast(item);
                if (mode == LogMode.ConsolePlusFile)
                {
                    // For example, an Info item "ready" from source GUI logged at 09:05:00 gives
                    // "09:05:00\t[GUI]\tInfo\tready".
                    string line = item.Time.ToString("HH:mm:ss") + "\t[" + source + "]\t" + level + "\t" + text;
                    Console.WriteLine(line);
                    if (file != null)
                        file.WriteLine(line);
                }
            }
        }

        public void Flush()
        {
            lock (items)
            {
                if (file != null)
                    file.Flush();
            }
        }

        public void NewFile(string path)
        {
            // Closing first releases any previous writer, and the new writer appends to the file
            // because of the true argument.
            CloseFile();
            // A bare file name has an empty directory part, so no folder is created for it.
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            lock (items)
            {
                file = new StreamWriter(path, true);
            }
        }

        public void CloseFile()
        {
            lock (items)
            {
                if (file != null)
                    file.Dispose();
                file = null;
            }
        }

        /// <summary>
        /// The newest n items, oldest first, and the node of the newest (null while nothing is logged).
        /// </summary>
        public Tuple<List<LogItem>, LinkedListNode<LogItem>> Get(int n)
        {
            lock (items)
            {
                List<LogItem> list = new List<LogItem>();
                // The loop walks back from the newest item and inserts each one at the front, so
                // the list ends up oldest first. With 12 items and n=10 it holds items 2 to 11.
                for (LinkedListNode<LogItem> node = items.Last; node != null && list.Count < n; node = node.Previous)
                    list.Insert(0, node.Value);
                return Tuple.Create(list, items.Last);
            }
        }

        /// <summary>
        /// The items logged after node, and the node of the newest.
        /// </summary>
        public Tuple<List<LogItem>, LinkedListNode<LogItem>> GetUpdates(LinkedListNode<LogItem> node)
        {
            lock (items)
            {
                List<LogItem> list = new List<LogItem>();
                // node must not be null, so a reader whose Get returned a null node has to call
                // Get again before it can use GetUpdates.
                for (LinkedListNode<LogItem> next = node.Next; next != null; next = next.Next)
                    list.Add(next.Value);
                // The caller passes this node on the next call; when nothing new was logged, it is
                // the same node that came in.
                return Tuple.Create(list, items.Last);
            }
        }
    }
}
