using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnitAgent.Tests
{
    /// <summary>Opens the real MainForm under Xvfb and reaches its controls and handlers.</summary>
    static class Ui
    {
        /// <summary>Points Conf at a new empty folder: under Mono the application-data folder follows XDG_CONFIG_HOME.</summary>
        public static void FreshSettings()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "unit-agent-test-" + Guid.NewGuid().ToString("N")));
        }

        public static MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static void Call(object o, string name, params object[] args)
        {
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
            Application.DoEvents();
        }

        /// <summary>A port on 127.0.0.1 where nothing listens.</summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
