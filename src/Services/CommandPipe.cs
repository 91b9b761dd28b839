/*
 * Passes command-line arguments from one process to another over a named pipe scoped by user name.
 * Send connects as a client and writes each argument as one Base64 line, with retries. StartServer
 * runs a background thread that accepts one client at a time, decodes its lines, hands them to the
 * callback, and then opens a fresh pipe for the next client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace TelmeTor.Services
{
    public static class CommandPipe
    {
        private static string PipeName
        {
            // The user name in the pipe name keeps different users' instances on separate pipes.
            get { return "TelmeTor_Commands_" + Environment.UserName; }
        }

        public static bool Send(string[] args)
        {
            // There are up to three attempts with 500 ms pauses between them, and each attempt
            // waits up to 3 seconds to connect.
            for (int i = 0; i < 3; i++)
            {
                if (SendOnce(args)) return true;
                Thread.Sleep(500);
            }
            return false;
        }

        private static bool SendOnce(string[] args)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(3000);
                    using (StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false)))
                    {
                        // A null or empty argument list is sent as the single command --show.
                        if (args == null || args.Length == 0) args = new string[] { "--show" };
                        foreach (string a in args)
                        {
                            // Encoding each argument as Base64 stops line breaks inside it from
                            // splitting it across lines. A null argument is sent as an empty
                            // string.
                            writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(a ?? "")));
                        }
                        writer.Flush();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static void StartServer(Action<string[]> onCommand)
        {
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        // Only one server instance is allowed, and the pipe is recreated on every
                        // pass after the previous client is handled.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                        {
                            server.WaitForConnection();
                            List<string> items = new List<string>();
                            using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    // Lines that are not valid Base64 are dropped without notice,
                                    // and the rest keep their order.
                                    try { items.Add(Encoding.UTF8.GetString(Convert.FromBase64String(line))); }
                                    catch { }
                                }
                            }
                            // The callback runs on this background thread, not the UI thread. If
                            // it throws, the exception is caught below and the loop continues.
                            onCommand(items.ToArray());
                        }
                    }
                    catch
                    {
                        // Any failure, including another process already owning the pipe name,
                        // leads to a 500 ms pause and then a retry. The loop never ends.
                        Thread.Sleep(500);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
