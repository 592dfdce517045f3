// Stand-in for the statistics host, the outside server the agent reports to: it listens on
// UDP 127.0.0.1:21000 and prints each datagram's sender and payload, answering nothing.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 21000)))
{
    Console.WriteLine("Statistics host stand-in listening on 127.0.0.1:21000");
    while (true)
    {
        var sender = new IPEndPoint(IPAddress.Any, 0);
        var payload = server.Receive(ref sender);
        Console.WriteLine("{0}: {1}", sender, Encoding.ASCII.GetString(payload));
    }
}
