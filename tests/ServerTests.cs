using System;
using System.Collections.Generic;
using System.IO;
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
}
