/*
 * Serves an outbound named pipe to any number of readers. One server instance at a time waits for
 * a connection; once connected, it joins the client list and a new instance takes its place.
 * WriteToClients sends UTF-8 text plus a newline to each client and drops those whose write fails.
 * One lock on the client list guards the list, the listener swap and the disposed flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Agilent.TMFramework.Connectivity
{
    ///<summary>
    /// CommunicationControl:
    ///     The server end of the named pipe that carries each message as a line to every client.
    ///</summary>
    internal class CommunicationControl : IDisposable
    {
        public const string PIPE_NAME = "AgilentGpib32RenamerService";

        public enum ConnectType
        {
            Send
        }

        private readonly List<NamedPipeServerStream> m_clients = new List<NamedPipeServerStream>();
        private NamedPipeServerStream m_listener;
        private bool m_disposed;

        public CommunicationControl(ConnectType type)
        {
            Listen();
        } // CommunicationControl

        /// <summary>Sends the text as a line to every client, dropping those gone away.</summary>
        public void WriteToClients(string text)
        {
            byte[] line = Encoding.UTF8.GetBytes(text + "\n");
            lock (m_clients)
            {
                // Walking backwards lets RemoveAt(i) drop a failed client without shifting any
                // entry still to visit.
                for (int i = m_clients.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        m_clients[i].Write(line, 0, line.Length);
                        m_clients[i].Flush();
                    }
                    catch (IOException)
                    {
                        m_clients[i].Dispose();
                        m_clients.RemoveAt(i);
                    }
                }
            }
        } // WriteToClients

        public void Dispose()
        {
            lock (m_clients)
            {
                m_disposed = true;
                m_listener.Dispose();
                foreach (NamedPipeServerStream client in m_clients)
                {
                    client.Dispose();
                }
                m_clients.Clear();
            }
        } // Dispose

        private void Listen()
        {
            // MaxAllowedServerInstances lets a fresh instance share the pipe name while earlier
            // instances stay connected to their clients.
            m_listener = new NamedPipeServerStream(PIPE_NAME, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            m_listener.BeginWaitForConnection(new AsyncCallback(OnConnected), null);
        } // Listen

        private void OnConnected(IAsyncResult result)
        {
            lock (m_clients)
            {
                // The callback can still run after Dispose, because disposing closes the waiting
                // listener; this flag keeps it from ending the wait or listening again.
                if (!m_disposed)
                {
                    m_listener.EndWaitForConnection(result);
                    m_clients.Add(m_listener);
                    Listen();
                }
            }
        } // OnConnected
    } // class CommunicationControl

} // namespace Agilent.TMFramework.Connectivity
