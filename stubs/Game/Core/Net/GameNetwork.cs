// Stand-in-only transport of the game's networking: delivers packets between the server and its clients,
// in this process for the host's own client and over loopback TCP for a second instance. Received bytes are
// queued by the socket threads and handled on the frame loop (Pump).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public static class GameNetwork
{
    private const int MaxFrame = 16 * 1024 * 1024;

    private static readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
    private static TcpListener listener;
    private static Thread acceptThread;
    private static Connection serverConnection;

    /// <summary>The port the host listens on (0 = not listening).</summary>
    public static int ListenPort { get; private set; }

    /// <summary>True on a joiner while its socket to the host is open.</summary>
    public static bool ConnectedToHost
    {
        get { return serverConnection != null && !serverConnection.Closed; }
    }

    /// <summary>Packets handled so far on this machine (client side, server side).</summary>
    public static int ClientPacketsHandled { get; private set; }
    public static int ServerPacketsHandled { get; private set; }

    // ---- sending ----

    /// <summary>Server to one client. The bytes are copied, so the packet may go to others next.</summary>
    public static void ToClient(int toClient, Packet packet)
    {
        Client client;
        if (Server.clients == null || !Server.clients.TryGetValue(toClient, out client) || client == null)
        {
            return;
        }
        byte[] bytes = packet.CloneBytes();
        if (client.local)
        {
            DeliverToClient(bytes);
        }
        else if (client.connection != null)
        {
            client.connection.Send(bytes);
        }
    }

    /// <summary>Client to server: in this process on the host, over the socket on a joiner.</summary>
    public static void ToServer(Packet packet)
    {
        byte[] bytes = packet.CloneBytes();
        if (LocalClient.serverOwner && LocalClient.instance != null)
        {
            DeliverToServer(LocalClient.instance.myId, bytes);
        }
        else if (serverConnection != null)
        {
            serverConnection.Send(bytes);
        }
    }

    // ---- receiving ----

    private static void DeliverToClient(byte[] bytes)
    {
        using (Packet packet = new Packet(bytes))
        {
            int id = packet.ReadInt();
            LocalClient.PacketHandler handler;
            if (LocalClient.packetHandlers != null && LocalClient.packetHandlers.TryGetValue(id, out handler) && handler != null)
            {
                ClientPacketsHandled++;
                handler(packet);
            }
            else
            {
                Debug.LogWarning("Client: no handler for packet " + id);
            }
        }
    }

    private static void DeliverToServer(int fromClient, byte[] bytes)
    {
        if (!Server.Running)
        {
            return;
        }
        using (Packet packet = new Packet(bytes))
        {
            int id = packet.ReadInt();
            Server.PacketHandler handler;
            if (Server.PacketHandlers != null && Server.PacketHandlers.TryGetValue(id, out handler) && handler != null)
            {
                ServerPacketsHandled++;
                handler(fromClient, packet);
            }
            else
            {
                Debug.LogWarning("Server: no handler for packet " + id + " from client " + fromClient);
            }
        }
    }

    /// <summary>Handles everything the sockets received since the last frame; called from LocalClient.Update.</summary>
    public static void Pump()
    {
        Action work;
        while (mainThread.TryDequeue(out work))
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    // ---- host: listening ----

    /// <summary>Listens on 127.0.0.1 at the port; a connecting instance takes a free seat.</summary>
    public static bool Listen(int port)
    {
        StopListening();
        try
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }
        catch (Exception e)
        {
            Debug.LogError("Could not listen on 127.0.0.1:" + port + ": " + e.Message);
            listener = null;
            return false;
        }
        ListenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        TcpListener current = listener;
        acceptThread = new Thread(delegate ()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = current.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                mainThread.Enqueue(delegate { Accept(tcp); });
            }
        });
        acceptThread.IsBackground = true;
        acceptThread.Name = "GameNetwork accept";
        acceptThread.Start();
        Debug.Log("Server listening on 127.0.0.1:" + ListenPort);
        return true;
    }

    public static void StopListening()
    {
        if (listener != null)
        {
            try { listener.Stop(); } catch { }
        }
        listener = null;
        ListenPort = 0;
    }

    private static void Accept(TcpClient tcp)
    {
        int seat = Server.Running ? Server.FreeSeat() : -1;
        if (seat < 0)
        {
            Debug.LogWarning("A player tried to join, but the match has no free seat.");
            tcp.Close();
            return;
        }
        Connection connection = null;
        connection = new Connection(tcp,
            delegate (byte[] bytes) { mainThread.Enqueue(delegate { if (Server.clients.ContainsKey(seat) && Server.clients[seat].connection == connection) DeliverToServer(seat, bytes); }); },
            delegate { mainThread.Enqueue(delegate { ClientLost(seat, connection); }); });
        Server.clients[seat].connection = connection;
        connection.Start("GameNetwork client " + seat);
        Debug.Log("Client " + seat + " connected from " + tcp.Client.RemoteEndPoint);
        ServerSend.Welcome(seat, "Welcome to the server!");
    }

    private static void ClientLost(int seat, Connection connection)
    {
        Client client;
        if (Server.clients == null || !Server.clients.TryGetValue(seat, out client) || client.connection != connection)
        {
            return;
        }
        Debug.Log("Client " + seat + " disconnected.");
        ServerHandle.Disconnected(seat);
        client.Disconnect();
    }

    // ---- joiner: connecting ----

    /// <summary>Connects to a host on 127.0.0.1; the host's welcome arrives through Pump.</summary>
    public static bool Connect(int port)
    {
        Disconnect();
        TcpClient tcp = new TcpClient();
        try
        {
            tcp.Connect(IPAddress.Loopback, port);
        }
        catch (Exception e)
        {
            Debug.LogError("Could not connect to 127.0.0.1:" + port + ": " + e.Message);
            return false;
        }
        Connection connection = null;
        connection = new Connection(tcp,
            delegate (byte[] bytes) { mainThread.Enqueue(delegate { if (serverConnection == connection) DeliverToClient(bytes); }); },
            delegate { mainThread.Enqueue(delegate { if (serverConnection == connection) HostLost(); }); });
        serverConnection = connection;
        connection.Start("GameNetwork host");
        Debug.Log("Connected to 127.0.0.1:" + port);
        return true;
    }

    public static void Disconnect()
    {
        if (serverConnection != null)
        {
            serverConnection.Close();
        }
        serverConnection = null;
    }

    private static void HostLost()
    {
        serverConnection = null;
        Debug.Log("Lost the connection to the host.");
        if (GameManager.instance != null)
        {
            GameManager.instance.LeaveGame();
        }
        else
        {
            GameStandIn.BackToMenu();
        }
    }

    public static void Shutdown()
    {
        StopListening();
        Disconnect();
        if (Server.clients != null)
        {
            foreach (Client client in Server.clients.Values)
            {
                if (client.connection != null)
                {
                    client.connection.Close();
                }
            }
        }
    }

    /// <summary>One socket: frames are a little-endian int length followed by the packet's bytes.</summary>
    internal sealed class Connection
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly Action<byte[]> received;
        private readonly Action closed;
        private readonly object sendLock = new object();
        private int closing;

        public Connection(TcpClient tcp, Action<byte[]> received, Action closed)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            this.received = received;
            this.closed = closed;
        }

        public bool Closed
        {
            get { return closing != 0; }
        }

        public void Start(string name)
        {
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Name = name;
            reader.Start();
        }

        public void Send(byte[] bytes)
        {
            if (Closed)
            {
                return;
            }
            byte[] frame = new byte[bytes.Length + 4];
            byte[] length = BitConverter.GetBytes(bytes.Length);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(length);
            }
            Buffer.BlockCopy(length, 0, frame, 0, 4);
            Buffer.BlockCopy(bytes, 0, frame, 4, bytes.Length);
            try
            {
                lock (sendLock)
                {
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Read()
        {
            byte[] header = new byte[4];
            try
            {
                while (true)
                {
                    if (!Fill(header))
                    {
                        break;
                    }
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(header);
                    }
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 4 || length > MaxFrame)
                    {
                        break;
                    }
                    byte[] body = new byte[length];
                    if (!Fill(body))
                    {
                        break;
                    }
                    received(body);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
            Close();
        }

        private bool Fill(byte[] target)
        {
            int done = 0;
            while (done < target.Length)
            {
                int read = stream.Read(target, done, target.Length - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closing, 1) != 0)
            {
                return;
            }
            try { tcp.Close(); } catch { }
            closed();
        }
    }
}
