// Stands in for the printer's firmware: a device that takes G-code lines over TCP and answers them.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelneVio.stubs
{
    public static class Program
    {
        /// <summary>Room temperature; the extruder never cools below it.</summary>
        private const double Ambient = 20.0;

        /// <summary>Most the temperature moves per M105.</summary>
        private const double Step = 10.0;

        private static double current = Ambient;
        private static double target = 0.0;
        private static bool halted;

        /// <summary>Listens on the loopback port from args (default 8500) and serves one client at a time.</summary>
        public static int Main(string[] args)
        {
            int port = 8500;
            if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: VirtualPrinter.exe [port]");
                return 1;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Virtual printer listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Client connected");
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("Connection lost: " + ex.Message);
                    }
                    Console.WriteLine("Client disconnected");
                }
            }
        }

        /// <summary>Reads lines until the client goes away, answering each.</summary>
        private static void Serve(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.TrimEnd('\r');
                Console.WriteLine("< " + line);
                int semi = line.IndexOf(';');
                string code = (semi >= 0 ? line.Substring(0, semi) : line).Trim();
                if (code.Length == 0)
                {
                    continue;
                }
                string answer = Answer(code);
                if (answer != null)
                {
                    writer.WriteLine(answer);
                    Console.WriteLine("> " + answer);
                }
            }
        }

        /// <summary>Works out the reply to one command, or null for no reply.</summary>
        private static string Answer(string code)
        {
            string[] words = code.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = words[0].ToUpperInvariant();
            if (halted)
            {
                if (cmd != "M999")
                {
                    return null;
                }
                halted = false;
                return "ok";
            }
            switch (cmd)
            {
                case "M112":
                    halted = true;
                    return "fatal: Emergency stop (M112)";
                case "M104":
                    foreach (string w in words)
                    {
                        if (w.Length > 1 && (w[0] == 'S' || w[0] == 's')
                            && double.TryParse(w.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                        {
                            target = t;
                        }
                    }
                    return "ok";
                case "M105":
                    // Here the temperature steps at most 10 degrees per M105 poll, toward the
                    // target or back down to ambient, however long passes between polls; a real
                    // heater changes with time, not with queries.
                    double goal = Math.Max(target, Ambient);
                    current += Math.Max(-Step, Math.Min(Step, goal - current));
                    return "ok T:" + current.ToString("0.0", CultureInfo.InvariantCulture)
                        + " /" + target.ToString("0.0", CultureInfo.InvariantCulture);
                // Every other command, moves and homing included, gets a bare ok here and changes
                // nothing, where firmware would carry it out.
                default:
                    return "ok";
            }
        }
    }
}
