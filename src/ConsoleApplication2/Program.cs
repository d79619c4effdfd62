/*
 * Relays TCP traffic on port 9050: each accepted connection gets its own thread, which registers
 * the socket in a shared static table, sends a greeting, then forwards every chunk it receives to
 * all registered sockets, including its own, until the peer closes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConsoleApplication2
{
    class Program
    {
    
        static void Main(string[] args)
        {
            IPEndPoint myip = new IPEndPoint(IPAddress.Any, 9050);
            Socket newsock = new Socket(AddressFamily.InterNetwork,
            SocketType.Stream, ProtocolType.Tcp);
            newsock.Bind(myip);
            newsock.Listen(10);
           
            Console.WriteLine("Waiting");
            while (true)
            {
                conectionThread ct = new conectionThread();
                // Blocks until a client connects; the socket is set before its thread starts.
                ct.client = newsock.Accept();
                Thread newThread = new Thread(new ThreadStart(ct.servertoclient));
                newThread.Start();
            }


        }



       
    }
  
    internal class conectionThread
    {
        static Dictionary<int, Socket> clients = new Dictionary<int, Socket>();
        static int round = 0;
        public Socket client;
        public int mykey;
        public void servertoclient()
        {
            // Increment returns the new value, so keys start at 0 and no two threads share one.
            mykey = Interlocked.Increment(ref round) - 1;
            lock (clients)
                clients.Add(mykey,client);
            byte[] data = new byte[1024];

            try { client.Send(Encoding.ASCII.GetBytes("welcome")); } catch (SocketException) { }
            while (true)
            {
                int recv = 0;
                try { recv =client.Receive(data); } catch (SocketException) { }
                // Zero means the peer closed or a SocketException was swallowed.
                if (recv == 0)
                    break;
                Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));
                lock (clients)
                {
                    // The lock keeps the table from changing mid-enumeration.
                    foreach(Socket other in clients.Values)
                    try { other.Send(data, recv, SocketFlags.None); } catch (SocketException) { }
                }
            }
            lock (clients)
                clients.Remove(mykey);
            client.Close();

        }

    }
}
