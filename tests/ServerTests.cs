using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

// The real Server in the engine stand-in's loop, talked to over UDP on loopback
public class ServerTests : IDisposable
{
    const float Step = 0.02f;
    static readonly int Port = int.Parse(XDocument.Load("ServerConfig.xml").Root.Element("Port").Attribute("value").Value);

    readonly StringWriter mLog = new StringWriter();
    readonly Server mServer;
    readonly List<Client> mClients = new List<Client>();

    public ServerTests()
    {
        Console.SetOut(mLog);
        mServer = new GameObject().AddComponent<Server>();
        mServer.HeathIncreaseSpeed = 1000;
    }

    public void Dispose()
    {
        MonoBehaviour.Destroy(mServer);
        PlayerLoop.RunFrame(0);
        mClients.ForEach(c => c.Dispose());
    }

    // Runs a frame first, so that the server has started
    Client Connect()
    {
        PlayerLoop.RunFrame(Step);
        Client client = new Client(Port);
        mClients.Add(client);
        return client;
    }

    static int UUIDOf(List<object> joined)
    {
        return ((EntityMessage)joined[0]).UUID;
    }

    static uint World(float position)
    {
        return Maths.WorldFloatToInt(position);
    }

    static bool IsEffect(object message, int type, uint x, uint y)
    {
        return message is EntityMessage entity && entity.Type == type && entity.X == x && entity.Y == y;
    }

    [Fact]
    public void StartBindsTheConfiguredPortAndSaysWhenItCannot()
    {
        PlayerLoop.RunFrame(Step);
        Assert.Contains("[Info] Server Started on port " + Port, mLog.ToString());

        Server second = new GameObject().AddComponent<Server>();
        PlayerLoop.RunFrame(Step);
        MonoBehaviour.Destroy(second);
        Assert.Contains("Failed to bind to port " + Port, mLog.ToString());
    }

    [Fact]
    public void AcceptedPlayersGetTheirOwnUUIDAndStats()
    {
        Client first = Connect(), second = Connect();
        List<object> joined = first.Drain();

        Assert.Equal(2, ((EntityMessage)joined[0]).PacketID);
        Assert.Equal(new StatsMessage("Dick", 80, 0, 0, 0), joined[1]);
        Assert.NotEqual(UUIDOf(joined), UUIDOf(second.Drain()));
    }

    [Fact]
    public void PingIsAnsweredWithZero()
    {
        Client client = Connect();
        client.Drain();

        client.Send(0);
        PlayerLoop.RunFrame(Step);
        Assert.Equal(new byte[4], client.Receive());
    }

    [Fact]
    public void OthersAreToldWhenAPlayerDisconnects()
    {
        Client leaving = Connect(), staying = Connect();
        int leavingUUID = UUIDOf(leaving.Drain());
        staying.Drain();

        leaving.Disconnect();
        Assert.Contains(new EntityMessage(1, leavingUUID, 0, 0, 0, 0, 0), staying.Drain());
        Assert.Contains("[Info] Client got disconnected from server", mLog.ToString());
    }

    [Fact]
    public void PlayerUpdatesArePassedToEveryClient()
    {
        Client mover = Connect(), other = Connect();
        int uuid = UUIDOf(mover.Drain());
        other.Drain();

        mover.Send(2, uuid, 1, (int)World(100), (int)World(120), 3, BitConverter.SingleToInt32Bits(90));
        EntityMessage moved = new EntityMessage(1, uuid, 1, World(100), World(120), 3, 90);
        Assert.Contains(moved, mover.Drain());
        Assert.Contains(moved, other.Drain());
    }

    [Fact]
    public void ChunksAreStreamedWithTheirEntities()
    {
        Client client = Connect();
        client.Drain();

        client.Send(3, 34, 32, 0);
        ChunkMessage chunk = Assert.Single(client.Drain().OfType<ChunkMessage>());
        Assert.Equal((34, 32), (chunk.X, chunk.Y));
        Assert.Contains((byte)4, chunk.Tiles); // the path ring around the centre crosses it
        client.Send(3, 34, 32, 0);
        Assert.Equal(chunk.Tiles, Assert.Single(client.Drain().OfType<ChunkMessage>()).Tiles);

        client.Send(3, 32, 32, 0);
        List<object> bossChunk = client.Drain();
        Assert.IsType<ChunkMessage>(bossChunk[0]);
        Assert.Equal(11, ((EntityMessage)bossChunk[1]).Type);
        client.Send(3, 32, 32, 1); // not a read: the entities only
        Assert.Equal(bossChunk.Skip(1), client.Drain());
    }

    [Fact]
    public void PortalSpawnsItsMobsThenCloses()
    {
        Client client = Connect();
        client.Drain();
        Entity portal = new Entity(mServer.GetNewUUID(), 2, World(244), World(244), 0, 0);
        PortalSpawner spawner = mServer.gameObject.AddComponent<PortalSpawner>();
        spawner.EntityType = 3;
        spawner.MaxEntities = 3;
        spawner.MaxAliveEntities = 2;
        spawner.SpawnTimer = 1;
        spawner.StartHealth = 5;
        spawner.SpawnRad = 2.5f;
        spawner.SpawnerEntity = portal;

        for (int i = 0; i < 3; i++)
        {
            PlayerLoop.RunFrame(1.01f);
        }
        Assert.Equal(2, client.Drain().Count(m => m is EntityMessage { Type: 5 }));
        for (int alive = 2; alive > 0; alive--)
        {
            client.Send(3, 30, 30, 1);
            List<EntityMessage> mobs = client.Drain().OfType<EntityMessage>().Where(e => e.Type == 3).ToList();
            Assert.Equal(alive, mobs.Count);
            Assert.All(mobs, m => Assert.InRange(Maths.IntToWorldFloat(m.X), 241.5f, 246.5f));
            mobs.ForEach(m => client.Send(5, m.UUID, 1));
            PlayerLoop.RunFrame(1.01f); // the last of the three spawns, then the portal closes
        }

        Assert.Contains(client.Drain(), m => IsEffect(m, 8, portal.X, portal.Y));
        Assert.Equal(0, portal.Type);
        Assert.Null(mServer.GetComponent<PortalSpawner>());
    }
}
