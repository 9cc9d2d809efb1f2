// Stand-in for the farm's outgoing SMTP server (which cannot be had here): it takes mail over SMTP
// on a loopback port and writes each message to the pickup folder as one .eml file, as a mail
// server's pickup directory holds them. Not a mail server's own code; see the README.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
    public sealed class Server
    {
        private readonly string pickupFolder;
        private TcpListener listener;

        public Server(string pickupFolder)
        {
            this.pickupFolder = pickupFolder;
            Directory.CreateDirectory(pickupFolder);
        }

        /// <summary>Listens on the loopback port (0: a free one) and returns the port.</summary>
        public int Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            new Thread(this.AcceptLoop) { IsBackground = true, Name = "SmtpStandIn accept" }.Start();
            return ((IPEndPoint)this.listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => this.Session(client)) { IsBackground = true, Name = "SmtpStandIn session" }.Start();
            }
        }

        /// <summary>One SMTP conversation: envelope, DATA with dot-stuffing undone, one file per message.</summary>
        private void Session(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                string from = null;
                StringBuilder to = new StringBuilder();
                writer.WriteLine("220 localhost SMTP stand-in ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    switch (command)
                    {
                        case "EHLO":
                        case "HELO":
                            // EHLO gets a bare 250 with no extension lines in this stub, so a
                            // client is offered no STARTTLS, AUTH or SIZE, unlike a mail server
                            // that lists the extensions it supports.
                            writer.WriteLine("250 localhost");
                            break;
                        case "MAIL":
                            from = Address(line);
                            to.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "RCPT":
                            if (from == null)
                            {
                                writer.WriteLine("503 MAIL first");
                                break;
                            }
                            to.AppendFormat("X-Receiver: {0}\r\n", Address(line));
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            if (to.Length == 0)
                            {
                                writer.WriteLine("503 RCPT first");
                                break;
                            }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            StringBuilder message = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                message.Append(line.StartsWith(".", StringComparison.Ordinal) ? line.Substring(1) : line).Append("\r\n");
                            }
                            string file = Path.Combine(this.pickupFolder, Guid.NewGuid().ToString("N") + ".eml");
                            // The message only lands in the pickup folder behind X-Sender and
                            // X-Receiver lines and is never delivered onward, whereas a real
                            // outgoing server would route it to each recipient.
                            File.WriteAllText(file, "X-Sender: " + from + "\r\n" + to + message, new UTF8Encoding(false));
                            from = null;
                            to.Clear();
                            writer.WriteLine("250 OK queued as " + Path.GetFileName(file));
                            break;
                        case "RSET":
                            from = null;
                            to.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            // Every other command, such as VRFY, EXPN, STARTTLS or AUTH, gets 502
                            // from this stub.
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }

        /// <summary>The address of "MAIL FROM:&lt;a@b&gt;" or "RCPT TO:&lt;a@b&gt;".</summary>
        private static string Address(string line)
        {
            int colon = line.IndexOf(':');
            return colon < 0 ? string.Empty : line.Substring(colon + 1).Trim().TrimStart('<').Split('>')[0];
        }
    }
}
