/*
 * Acts as a game client on loopback UDP. It sends the connect byte when it is built, then frames
 * each packet as the data byte followed by ints. Drain pings, turns the loop one frame, and
 * decodes each reply by its packet ID into a record until the 4-byte answer to the ping arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

public record EntityMessage(int PacketID, int UUID, int Type, uint X, uint Y, uint Data, float Rotation);
public record StatsMessage(string Name, int Health, int armour, int Sword, int Score);
/// <summary>
/// Tiles is an array, and record equality compares arrays by reference, so tests compare Tiles on
/// its own.
/// </summary>
public record ChunkMessage(int X, int Y, byte[] Tiles);

// A game client on loopback, in the transport stand-in's wire format: 0 connect, 1 data, 2 disconnect
public sealed class Client : IDisposable
{
    readonly UdpClient mUdp = new UdpClient();

    public Client(int port)
    {
        // When a reply never comes, Receive throws after 5 s and the test fails instead of
        // hanging.
        mUdp.Client.ReceiveTimeout = 5000;
        mUdp.Connect(IPAddress.Loopback, port);
        mUdp.Send(new byte[] { 0 }, 1);
    }

    // A packet: its ID, then its fields
    public void Send(params int[] values)
    {
        byte[] datagram = new byte[1 + 4 * values.Length];
        datagram[0] = 1;
        // The ints are copied in memory order, as the driver's BitConverter reads them; Send(3,
        // 34, 32, 0) makes a 17-byte datagram.
        Buffer.BlockCopy(values, 0, datagram, 1, 4 * values.Length);
        mUdp.Send(datagram, datagram.Length);
    }

    public void Disconnect()
    {
        mUdp.Send(new byte[] { 2 }, 1);
    }

    public byte[] Receive()
    {
        IPEndPoint from = null;
        byte[] datagram = mUdp.Receive(ref from);
        Assert.Equal(1, datagram[0]);
        return datagram[1..];
    }

    // Pings, runs a frame, and returns what the server sent before its answer (the only 4-byte packet)
    public List<object> Drain()
    {
        Send(0);
        PlayerLoop.RunFrame(0.02f);
        List<object> messages = new List<object>();
        for (byte[] payload = Receive(); payload.Length != 4; payload = Receive())
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(payload));
            int id = reader.ReadInt32();
            switch (id)
            {
                case 3:
                    messages.Add(new ChunkMessage(reader.ReadInt32(), reader.ReadInt32(), reader.ReadBytes(64)));
                    break;
                case 4:
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                    messages.Add(new StatsMessage(name, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
                    break;
                default:
                    // Any other ID, such as 1 or 2, is read with the Entity layout.
                    messages.Add(new EntityMessage(id, reader.ReadInt32(), reader.ReadInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadSingle()));
                    break;
            }
        }
        return messages;
    }

    public void Dispose()
    {
        mUdp.Dispose();
    }
}
