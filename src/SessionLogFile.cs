/*
 * Mirrors one BepInEx log source into a timestamped file for the session. Open creates the file
 * and registers a listener with the global Logger; Dispose unregisters it and closes the file.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace MycopunkShared
{
    public sealed class SessionLogFile : IDisposable
    {
        private Listener _listener;

        public string FilePath { get; private set; }

        private SessionLogFile(Listener listener, string path)
        {
            _listener = listener;
            FilePath = path;
        }

        public static string LogDirectory(string folder)
        {
            string directory = Path.Combine(Paths.BepInExRootPath, folder, "logs");
            // Creates the folder on demand; CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static SessionLogFile Open(ManualLogSource log, string folder, string prefix)
        {
            try
            {
                // Names follow prefix-yyyyMMdd-HHmmss.log, so two opens with one prefix in the
                // same second share a name.
                string path = Path.Combine(LogDirectory(folder), prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                Listener listener = new Listener(log, path);
                Logger.Listeners.Add(listener);
                return new SessionLogFile(listener, path);
            }
            catch (Exception exception)
            {
                log.LogWarning("Session log file disabled: " + exception.Message);
                return null;
            }
        }

        public void Dispose()
        {
            // Nulling the listener makes repeated Dispose calls harmless.
            if (_listener == null)
            {
                return;
            }
            Logger.Listeners.Remove(_listener);
            _listener.Dispose();
            _listener = null;
        }

        private sealed class Listener : ILogListener, IDisposable
        {
            private readonly ManualLogSource _source;
            private readonly StreamWriter _writer;

            public Listener(ManualLogSource source, string path)
            {
                _source = source;
                // Overwrites any existing file, lets others read it while it is open, and writes
                // UTF-8 without a BOM; AutoFlush keeps the file current after each line.
                _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
                _writer.NewLine = "\n";
                _writer.AutoFlush = true;
            }

            public void LogEvent(object sender, LogEventArgs e)
            {
                // The global Logger delivers every source's events, so events from other sources
                // are filtered out by reference.
                if (!object.ReferenceEquals(e.Source, _source))
                {
                    return;
                }
                try
                {
                    _writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + e.Level + "] " + e.Data);
                }
                catch
                {
                }
            }

            public void Dispose()
            {
                try { _writer.Dispose(); } catch { }
            }
        }
    }
}
