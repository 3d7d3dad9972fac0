/*
 * Runs a Python stub server as a child process on a port chosen once, and gathers the lines it
 * writes to stderr as a request log that tests query. Start blocks until the server prints its
 * first line, and Dispose kills it and waits for it to exit, so Start can be called again on the
 * same port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnitAgent.Tests
{
    /// <summary>Runs stubs/unit_server.py on a free port of 127.0.0.1 and keeps its request log.</summary>
    sealed class Stub : IDisposable
    {
        /// <summary>
        /// Picked once and kept across restarts, so Url stays valid after Dispose and Start.
        /// </summary>
        public readonly int Port = Ui.FreePort();
        public readonly List<string> Log = new List<string>();
        Process proc;

        public Stub() { Start(); }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public void Start()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "unit_server.py"))) dir = Path.GetDirectoryName(dir);
            ProcessStartInfo si = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "unit_server.py") + "\" " + Port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            proc = Process.Start(si);
            // The handler runs on another thread, so the log is locked both here and in Logged.
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
            proc.BeginErrorReadLine();
            // Reading the first stdout line blocks until the server reports that it is listening.
            proc.StandardOutput.ReadLine(); // "UNIT stub on ...": it listens
        }

        public bool Logged(string path)
        {
            // The trailing space keeps a path from matching a longer path that begins with it.
            lock (Log) return Log.Exists(l => l.Contains("POST " + path + " "));
        }

        public void Dispose()
        {
            if (!proc.HasExited) proc.Kill();
            // Waiting for exit means a later Start on this port meets a finished process.
            proc.WaitForExit();
        }
    }
}
