// Stand-in for BepInEx's logging (BepInEx.Logging), not the real BepInEx: log sources, listeners,
// the disk log and a console listener, with only the members NorriDor calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>One log entry as the listeners get it.</summary>
    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>"[Info   :   BepInEx] text": the level padded to 7, the source to 10.</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        /// <summary>Every listener gets every entry of every source.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new ListenerCollection();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Added and removed under a lock, so a source logging on another thread takes a whole snapshot.</summary>
        internal sealed class ListenerCollection : Collection<ILogListener>
        {
            internal ILogListener[] Snapshot() { lock (this) return Items.ToArray(); }
            protected override void InsertItem(int index, ILogListener item) { lock (this) base.InsertItem(index, item); }
            protected override void RemoveItem(int index) { lock (this) base.RemoveItem(index); }
            protected override void SetItem(int index, ILogListener item) { lock (this) base.SetItem(index, item); }
            protected override void ClearItems() { lock (this) base.ClearItems(); }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (var listener in ((Logger.ListenerCollection)Logger.Listeners).Snapshot())
                listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>
    /// Writes the entries of the shown levels to a file under the BepInEx folder, one
    /// "[Level  :Source] text" line each. The file stays readable (and deletable) by others while
    /// it is open. Simplified: every line is flushed at once, delayed flushing or not, so a reader
    /// of the file always finds every line written so far.
    /// </summary>
    public class DiskLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; }
        public TextWriter LogWriter { get; protected set; }

        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.All, bool appendLog = false, bool delayedFlushing = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            string path = Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write,
                                        FileShare.ReadWrite | FileShare.Delete);
            LogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (this) LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (this)
            {
                LogWriter?.Dispose();
                LogWriter = null;
            }
        }
    }

    /// <summary>Writes the same lines to the console (ConsoleManager.ConsoleStream).</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            ConsoleManager.ConsoleStream?.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }
}
