/*
 * Minimal SMTP receiver for the mail test: the constructor binds the port and serves on a
 * background thread, one connection at a time, pairing each DATA block with the RCPT addresses
 * gathered before it. Dispose stops the listener, which makes the blocked accept throw and so ends
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RenreRa.Tests
{
    /// <summary>
    /// Listens on 127.0.0.1:25, where /etc/hosts points smtp.mail.example, and keeps each mail
    /// it receives as its recipients followed by its data.
    /// </summary>
    class SmtpAscoltatore : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
        /// <summary>
        /// Filled on the listener thread under lock (Mail); the test reads it after OnTimer
        /// returns, without locking.
        /// </summary>
        public readonly List<string> Mail = new List<string>();

        public SmtpAscoltatore()
        {
            listener.Start();
            new Thread(Servi) { IsBackground = true }.Start();
        }

        void Servi()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                        writer.WriteLine("220 localhost");
                        string destinatari = "";
                        string riga;
                        while ((riga = reader.ReadLine()) != null)
                        {
                            string comando = riga.ToUpperInvariant();
                            if (comando.StartsWith("RCPT"))
                            {
                                // Substring(8) drops "RCPT TO:", keeping "<address>"; several RCPT
                                // lines are joined with nothing between them.
                                destinatari += riga.Substring(8);
                            }
                            if (comando == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                StringBuilder testo = new StringBuilder();
                                // Data ends at a line holding only "."; every line before it is
                                // kept as sent.
                                while ((riga = reader.ReadLine()) != ".")
                                {
                                    testo.AppendLine(riga);
                                }
                                lock (Mail)
                                {
                                    Mail.Add(destinatari + "\n" + testo);
                                }
                                destinatari = "";
                            }
                            // Every command, DATA included once its data ends, gets exactly one
                            // reply: 221 for QUIT and 250 otherwise, so each step the client takes
                            // succeeds.
                            writer.WriteLine(comando == "QUIT" ? "221 bye" : "250 ok");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
