using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PelneVio.utils;

namespace PelneVio
{
    /// <summary>
    /// The TCP link to the printer: one line per command, answers read on a thread of their own.
    /// While connected the temperature is asked for (M105) every second.
    /// </summary>
    public class PrinterConnection
    {
        private TcpClient client;
        private StreamWriter writer;
        private System.Threading.Timer temperatureTimer;

        public string FatalErrorMessage = "";

        /// <summary>
        /// Raised on the reading thread with each line the printer answers.
        /// </summary>
        public event Action<string> LineReceived;
        /// <summary>
        /// Raised with true after connecting and with false when the link is closed.
        /// </summary>
        public event Action<bool> ConnectionChanged;

        public bool Connected
        {
            get { return writer != null; }
        }

        public void Connect(string address, int port)
        {
            client = new TcpClient(address, port);
            writer = new StreamWriter(client.GetStream());
            writer.NewLine = "\n";
            StreamReader reader = new StreamReader(client.GetStream());
            new Thread(() => ReadAnswers(reader)) { IsBackground = true }.Start();
            temperatureTimer = new System.Threading.Timer(o => Send("M105"), null, 0, 1000);
            ConnectionChanged?.Invoke(true);
        }

        public void Disconnect()
        {
            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Sends a command typed by the user or sent by a dialog. Without a link it is dropped.
        /// </summary>
        public void injectManualCommand(string command)
        {
            if (Connected)
            {
                Trans.host.LogExternal("> " + command);
                Send(command);
            }
        }

        private void Send(string command)
        {
            try
            {
                lock (this)
                {
                    writer.WriteLine(command);
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // A broken link ends the reading thread, which closes the connection.
            }
        }

        private void ReadAnswers(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("fatal:"))
                    {
                        FatalErrorMessage = line.Substring(6).Trim();
                        CUtil.InvokeIfRequired(Trans.host.HostWindow, c => FatalErrorDialog.ShowFatalError());
                    }
                    LineReceived?.Invoke(line);
                }
            }
            catch (Exception)
            {
                // Closed by Disconnect or by the printer.
            }
            temperatureTimer.Dispose();
            writer = null;
            client.Close();
            try
            {
                CUtil.InvokeIfRequired(Trans.host.HostWindow, c => FatalErrorDialog.HideFatalError());
                ConnectionChanged?.Invoke(false);
            }
            catch (InvalidOperationException)
            {
                // The window is already gone: the program is ending.
            }
        }
    }
}
