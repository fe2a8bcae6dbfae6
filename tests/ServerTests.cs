/*
 * Drives a real Server component through the engine loop, with Client sockets as players. Each
 * test turns the loop by hand, with RunFrame or a client's Drain, then checks the packets the
 * clients got and the log lines captured from the console. The loop's component lists are static,
 * so each test builds its own server, and Dispose destroys it and runs one more frame before
 * closing the clients. Positions are written in world units and turned into fixed point through
 * Maths.
 */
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
    /// <summary>
    /// This is read once for the class from the working directory, so every test fails at first use
    /// when the file is missing.
    /// </summary>
    static readonly int Port = int.Parse(XDocument.Load("ServerConfig.xml").Root.Element("Port").Attribute("value").Value);

    readonly StringWriter mLog = new StringWriter();
    readonly Server mServer;
    readonly List<Client> mClients = new List<Client>();

    public ServerTests()
    {
        // Console output goes into the log that the tests search for the server's messages.
        Console.SetOut(mLog);
        mServer = new GameObject().AddComponent<Server>();
        // HealthRegeneratesUpTo100 lowers this to 0.5; the exact health values the other tests
        // expect rely on this larger value.
        mServer.HeathIncreaseSpeed = 1000;
    }

    public void Dispose()
    {
        // RunFrame(0) runs no FixedUpdate, but it takes the server off the static component list
        // and calls its OnDestroy; without it the old server would keep getting updates in later
        // tests.
        MonoBehaviour.Destroy(mServer);
        PlayerLoop.RunFrame(0);
        mClients.ForEach(c => c.Dispose());
    }

    // Runs a frame first, so that the server has started
    Client Connect()
    {
        // The server's Start runs in this frame, and the driver reads the client's connect byte in
        // the next frame, which is Drain's.
        PlayerLoop.RunFrame(Step);
        Client client = new Client(Port);
        mClients.Add(client);
        return client;
    }

    /// <summary>
    /// The first message after joining is the player's own LocalPlayer packet, as
    /// AcceptedPlayersGetTheirOwnUUIDAndStats checks.
    /// </summary>
    static int UUIDOf(List<object> joined)
    {
        return ((EntityMessage)joined[0]).UUID;
    }

    static uint World(float position)
    {
        // For example, World(250) is 250000.
        return Maths.WorldFloatToInt(position);
    }

    // An entity in chunk (31, 31), as drops and spawned mobs are registered
    Entity Register(int type, uint data, int health)
    {
        Entity entity = new Entity(mServer.GetNewUUID(), type, World(250), World(250), data, 0);
        entity.health = health;
        // Chunk (31, 31) follows from 250 / 8 = 31.25, with 8 world units to a chunk.
        mServer.RegisterNewEntity(new Vector2Int(31, 31), entity);
        return entity;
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

        // The second server wants the same port, and its Start in the next frame logs the failure;
        // it is destroyed here because Dispose only removes mServer.
        Server second = new GameObject().AddComponent<Server>();
        PlayerLoop.RunFrame(Step);
        MonoBehaviour.Destroy(second);
        Assert.Contains("Failed to bind to port " + Port, mLog.ToString());
    }

    [Fact]
    public void AcceptedPlayersGetTheirOwnUUIDAndStats()
    {
        Client first = Connect(), second = Connect();
        // Both connects are read in this one frame; second's join messages wait in its socket
        // until its own Drain, which runs another frame.
        List<object> joined = first.Drain();

        Assert.Equal(2, ((EntityMessage)joined[0]).PacketID);
        // Joining players start with 80 health and no armour, sword or score.
        Assert.Equal(new StatsMessage("Dick", 80, 0, 0, 0), joined[1]);
        Assert.NotEqual(UUIDOf(joined), UUIDOf(second.Drain()));
    }

    [Fact]
    public void PingIsAnsweredWithZero()
    {
        Client client = Connect();
        client.Drain();

        // The answer is the int 0, which is four zero bytes.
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

        // The notice is the leaving player's entity with Type 0 and every other field zero.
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

        // Rotation is sent as the float's bit pattern; the update comes back as packet 1 to every
        // client, the sender included.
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

        // A chunk request carries X, Y and Mode.
        client.Send(3, 34, 32, 0);
        ChunkMessage chunk = Assert.Single(client.Drain().OfType<ChunkMessage>());
        Assert.Equal((34, 32), (chunk.X, chunk.Y));
        Assert.Contains((byte)4, chunk.Tiles); // the path ring around the centre crosses it
        // Reading the same chunk a second time gives the same tiles.
        client.Send(3, 34, 32, 0);
        Assert.Equal(chunk.Tiles, Assert.Single(client.Drain().OfType<ChunkMessage>()).Tiles);

        // The boss at world (260, 260) is in chunk (32, 32), since 260 / 8 = 32.5, so its entity
        // follows the chunk.
        client.Send(3, 32, 32, 0);
        List<object> bossChunk = client.Drain();
        Assert.IsType<ChunkMessage>(bossChunk[0]);
        Assert.Equal(11, ((EntityMessage)bossChunk[1]).Type);
        client.Send(3, 32, 32, 1); // not a read: the entities only
        Assert.Equal(bossChunk.Skip(1), client.Drain());

        // A chunk outside the world is still answered, with the coordinates that were asked for.
        client.Send(3, -1, 64, 0); // past the world's edge
        ChunkMessage edge = Assert.Single(client.Drain().OfType<ChunkMessage>());
        Assert.Equal((-1, 64), (edge.X, edge.Y));
    }

    [Fact]
    public void PortalSpawnsItsMobsThenCloses()
    {
        Client client = Connect();
        client.Drain();
        Entity portal = new Entity(mServer.GetNewUUID(), 2, World(244), World(244), 0, 0);
        // The spawner is added to the server's object and starts on the next frame, so its fields
        // are set before that frame runs.
        PortalSpawner spawner = mServer.gameObject.AddComponent<PortalSpawner>();
        spawner.EntityType = 3;
        spawner.MaxEntities = 3;
        spawner.MaxAliveEntities = 2;
        spawner.SpawnTimer = 1;
        spawner.StartHealth = 5;
        spawner.SpawnRad = 2.5f;
        spawner.SpawnerEntity = portal;

        // With SpawnTimer at 1 s, half a second spawns nothing.
        PlayerLoop.RunFrame(0.5f);
        Assert.DoesNotContain(client.Drain(), m => m is EntityMessage { Type: 5 }); // not before SpawnTimer
        // Over about three more seconds, MaxAliveEntities keeps the spawns to two while none die.
        for (int i = 0; i < 3; i++)
        {
            PlayerLoop.RunFrame(1.01f);
        }
        Assert.Equal(2, client.Drain().Count(m => m is EntityMessage { Type: 5 }));
        for (int alive = 2; alive > 0; alive--)
        {
            // The portal at 244 lies in chunk 30 (244 / 8 = 30.5); mode 1 returns that chunk's
            // entities only.
            client.Send(3, 30, 30, 1);
            List<EntityMessage> mobs = client.Drain().OfType<EntityMessage>().Where(e => e.Type == 3).ToList();
            Assert.Equal(alive, mobs.Count);
            // SpawnRad 2.5 around 244 gives 241.5 to 246.5.
            Assert.All(mobs, m => Assert.InRange(Maths.IntToWorldFloat(m.X), 241.5f, 246.5f));
            // With StartHealth 5 and 5 damage a hit without a sword, one attack kills each mob.
            mobs.ForEach(m => client.Send(5, m.UUID, 1));
            PlayerLoop.RunFrame(1.01f); // the last of the three spawns, then the portal closes
        }

        // The portal's Type is read from the object the test handed to the spawner, and the
        // spawner is gone once that frame's destroy list has been processed.
        Assert.Contains(client.Drain(), m => IsEffect(m, 8, portal.X, portal.Y));
        Assert.Equal(0, portal.Type);
        Assert.Null(mServer.GetComponent<PortalSpawner>());
    }

    [Fact]
    public void PlayersFightEntitiesAndPickUpLoot()
    {
        Client client = Connect();
        // This moves the player onto (250, 250), where Register places entities.
        client.Send(2, UUIDOf(client.Drain()), 1, (int)World(250), (int)World(250), 0, 0);
        // UUID 999 belongs to no entity.
        client.Send(5, 999, 1);
        List<object> missed = client.Drain();
        Assert.Single(missed, m => IsEffect(m, 4, World(250), World(250)));
        Assert.DoesNotContain(missed, m => m is StatsMessage);

        // All four are in chunk (31, 31); the later stats show the Data values 9 and 1 becoming
        // armour 9 and sword 1.
        Entity spider = Register(3, 0, 12);
        Entity armour = Register(6, 9, 0);
        Entity weakerArmour = Register(6, 6, 0);
        Entity sword = Register(6, 1, 0);
        client.Send(5, armour.UUID, 0);
        client.Send(5, weakerArmour.UUID, 0); // never lowers it
        client.Send(5, spider.UUID, 0); // 25 less armour
        client.Send(5, spider.UUID, 1); // 5: 12 to 7, still alive
        // 80 - (25 - 9) = 64 health, with armour 9.
        Assert.Equal(new StatsMessage("Dick", 64, 9, 0, 0), client.Drain().OfType<StatsMessage>().Last());
        Assert.Equal((0, 3), (weakerArmour.Type, spider.Type));

        client.Send(5, sword.UUID, 0);
        client.Send(5, spider.UUID, 1); // 5 + 2 x Sword: 7 to 0, killed
        List<object> killed = client.Drain();
        // The kill adds 100 to the score.
        Assert.Equal(new StatsMessage("Dick", 64, 9, 1, 100), killed.OfType<StatsMessage>().Last());
        Assert.Contains(killed, m => IsEffect(m, 7, spider.X, spider.Y));
        Assert.Equal(0, spider.Type);
    }

    [Fact]
    public void TheBossMarksStrikesAndCanBeKilled()
    {
        Client target = Connect(), dodger = Connect();
        // The target is 2 units from the boss at (260, 260) and the dodger 10 units away.
        target.Send(2, UUIDOf(target.Drain()), 1, (int)World(260), (int)World(262), 0, 0);
        int dodgerUUID = UUIDOf(dodger.Drain());
        dodger.Send(2, dodgerUUID, 1, (int)World(270), (int)World(260), 0, 0);
        target.Send(3, 32, 32, 0);
        EntityMessage boss = target.Drain().OfType<EntityMessage>().Single(e => e.Type == 11);
        Assert.Equal((World(260), World(260)), (boss.X, boss.Y));

        // This frame marks each player's position with a Type 12 effect.
        List<object> marks = target.Drain();
        Assert.Contains(marks, m => IsEffect(m, 12, World(260), World(262)));
        Assert.Contains(marks, m => IsEffect(m, 12, World(270), World(260)));
        // The dodger leaves its mark before the strike lands, so only the target is hit.
        dodger.Send(2, dodgerUUID, 1, (int)World(275), (int)World(260), 0, 0);
        // The 2.1 s frame lets the strike land on the marks.
        PlayerLoop.RunFrame(2.1f);
        List<object> strike = target.Drain();
        Assert.Contains(strike, m => IsEffect(m, 13, World(260), World(262)));
        Assert.Equal(20, Assert.Single(strike.OfType<StatsMessage>()).Health); // 60 less armour
        Assert.DoesNotContain(dodger.Drain(), m => m is StatsMessage);

        // Health goes 20 - 70 = -50, with no armour.
        target.Send(5, boss.UUID, 0); // 70 less armour
        List<object> killed = new List<object>();
        // The replies are drained every 20 hits, in four frames in all.
        for (int hit = 1; hit <= 80; hit++) // 400 health, 5 a hit
        {
            target.Send(5, boss.UUID, 1);
            if (hit % 20 == 0)
            {
                killed.AddRange(target.Drain());
            }
        }
        // Killing the boss scores 200.
        Assert.Equal(new StatsMessage("Dick", -50, 0, 0, 200), killed.OfType<StatsMessage>().Last());
        Assert.Equal(10, killed.Count(m => m is EntityMessage { Type: 7 }));
        PlayerLoop.RunFrame(2.1f);
        Assert.DoesNotContain(target.Drain(), m => m is EntityMessage { Type: 12 }); // the dead boss marks no one
    }

    [Fact]
    public void HealthRegeneratesUpTo100()
    {
        // At 0.5, each 0.6 s frame raises health by one point, from 81 to 100 over 20 frames, and
        // no stats come once it reaches 100.
        mServer.HeathIncreaseSpeed = 0.5f;
        Client client = Connect();
        client.Drain();

        for (int i = 0; i < 20; i++)
        {
            PlayerLoop.RunFrame(0.6f);
        }
        Assert.Equal(Enumerable.Range(81, 20), client.Drain().OfType<StatsMessage>().Select(s => s.Health));
        PlayerLoop.RunFrame(0.6f);
        Assert.DoesNotContain(client.Drain(), m => m is StatsMessage);
    }
}
