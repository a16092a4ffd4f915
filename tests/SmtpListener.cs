/*
 * Runs a minimal SMTP server on a loopback port chosen by the system. The constructor starts
 * listening and launches a background accept thread, and each connection gets its own background
 * thread. Messages go into a shared list under a lock and connections are counted with
 * Interlocked, so a test can read both from its own thread. MailConfig builds a config aimed at
 * this server, and Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Alnoza.Warden.Tests
{
    /// <summary>
    /// A plain SMTP server on 127.0.0.1 for the mail tests: it takes every message, refuses
    /// STARTTLS, and keeps each message as its headers and decoded body. With RefuseLogin it
    /// offers AUTH and turns every login down.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads the chosen one back once
        /// listening has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> _messages = new List<string>();
        private int _connections;

        /// <summary>
        /// volatile because serving threads read this flag while a test sets it.
        /// </summary>
        public volatile bool RefuseLogin;

        public SmtpListener()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public int Connections { get { return Volatile.Read(ref _connections); } }

        /// <summary>
        /// Returns a copy made under the lock, so the caller can enumerate it while serving threads
        /// keep adding.
        /// </summary>
        public List<string> Messages { get { lock (_messages) return new List<string>(_messages); } }

        /// <summary>
        /// Sets plain mode with this listener's host and port, so sending needs no encryption
        /// unless a test changes the setting.
        /// </summary>
        public GuardConfig MailConfig(int threshold)
        {
            GuardConfig c = TestHost.Config(threshold);
            c.Email.Enabled = true;
            c.Email.Encryption = "None";
            c.Email.SmtpHost = "127.0.0.1";
            c.Email.SmtpPort = Port;
            c.Email.From = "warden@localhost";
            c.Email.ToText = "admin@example.com";
            return c;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Counted on accept, before any command arrives, so a send refused before
                    // connecting leaves the count at 0.
                    Interlocked.Increment(ref _connections);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Dispose stops the listener and ends the loop.
            }
        }

        private void Serve(TcpClient client)
        {
            // UTF8Encoding(false) writes no byte-order mark. CRLF line endings with AutoFlush send
            // each reply immediately.
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost ESMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.ToUpperInvariant();
                    // The multi-line EHLO reply advertises AUTH only when RefuseLogin is set, so
                    // clients try to log in only then. STARTTLS is always answered 454, so clients
                    // in Auto mode fall back to plain.
                    if (command.StartsWith("EHLO") || command.StartsWith("HELO")) writer.WriteLine(RefuseLogin ? "250-localhost\r\n250 AUTH PLAIN LOGIN" : "250 localhost");
                    else if (command.StartsWith("AUTH")) writer.WriteLine("535 5.7.8 authentication failed");
                    else if (command.StartsWith("STARTTLS")) writer.WriteLine("454 TLS not available");
                    else if (command.StartsWith("QUIT")) { writer.WriteLine("221 bye"); return; }
                    else if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 end with .");
                        StringBuilder data = new StringBuilder();
                        // Reads up to the lone dot. A line starting with two dots is un-stuffed by
                        // dropping the first one, and lines are joined with LF only.
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\n");
                        }
                        lock (_messages) _messages.Add(Decode(data.ToString()));
                        writer.WriteLine("250 queued");
                    }
                    else writer.WriteLine("250 OK");
                }
            }
        }

        /// <summary>Headers as sent, then the body decoded from base64 where it says so.</summary>
        private static string Decode(string data)
        {
            // Headers end at the first blank line, which is two LFs because Serve joined lines
            // with LF. With no blank line the data is returned unchanged.
            int split = data.IndexOf("\n\n", StringComparison.Ordinal);
            if (split < 0) return data;
            string headers = data.Substring(0, split);
            string body = data.Substring(split + 2);
            if (headers.IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The base64 body is wrapped over several lines, so the LFs are removed before
                // decoding.
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "")));
            }
            return headers + "\n\n" + body;
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the accept loop.
            // Serving threads that are already running keep going.
            _listener.Stop();
        }
    }
}
