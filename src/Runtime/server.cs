/*
 * Hosts the game world for a UDP server. Start reads the port and player limit from
 * ServerConfig.xml, builds a Perlin height map and binds the network driver. FixedUpdate then
 * pumps the driver, accepts clients and handles each packet they send. Chunks of 8 by 8 tiles are
 * generated lazily, cached, and paired with a per-chunk entity list that is sent after the chunk.
 * Generation can place portals whose PortalSpawner components call back into RegisterNewEntity,
 * SendMessageToAll and GetNewUUID. FixedUpdate also drives a timed two-step boss attack, while
 * Update heals players over time.
 */
using UnityEngine;
using Unity.Collections;
using System.Collections.Generic;
using System;
using Unity.Networking.Transport;
using Unity.Jobs;

public class Server : MonoBehaviour
{
    public UdpNetworkDriver mServerDriver;

    /// <summary>
    /// 64 &lt;&lt; 10 is 65536 bytes for the driver's data stream.
    /// </summary>
    int mBufferSize = 64 << 10;
    /// <summary>
    /// 30 * 1000 milliseconds, so the driver drops a connection after 30 seconds of silence.
    /// </summary>
    int mDisconnectTimeout = 30 * 1000;
    /// <summary>
    /// Disconnected slots are overwritten with a default connection instead of removed, so indices
    /// stay stable and loops skip them through IsCreated checks.
    /// </summary>
    NativeList<NetworkConnection> mConnections;
    /// <summary>
    /// Last id handed out by GetNewUUID; one counter serves players, world entities and one-off
    /// broadcast messages.
    /// </summary>
    int entityIDCurrent;

    //World
    Dictionary<Vector2Int, ChunkPacket> mChunks;

    //Players
    Dictionary<NetworkConnection, LocalPlayer> mPlayers;
    Dictionary<NetworkConnection, PlayerStats> mPlayerStats;
    /// <summary>
    /// Every registered entity by UUID, used to resolve the target of interaction packets; killing
    /// an entity sets its Type to 0 rather than removing it here.
    /// </summary>
    Dictionary<int, Entity> mEntities;
    /// <summary>
    /// Entities per chunk key, sent to a client after the chunk itself; an entry is created only by
    /// the first GenerateChunk call for that key.
    /// </summary>
    Dictionary<Vector2Int, List<Entity>> mEntityChunks;

    //BossFight
    bool bossMade;
    /// <summary>
    /// The single boss entity, created when chunk (32, 32) is generated; bossMade gates the attack
    /// loop in FixedUpdate.
    /// </summary>
    Entity boss;
    /// <summary>
    /// Seconds until the next boss step; starting at 0 makes the first step run on the first fixed
    /// update after the boss exists.
    /// </summary>
    float mBossAttackDelta;
    /// <summary>
    /// 0 means no attack chosen yet; mAttackState is the step within the chosen attack.
    /// </summary>
    int mBossAttackStyle;
    int mAttackState;
    /// <summary>
    /// Positions marked in step 0 of an attack and struck in step 1, stored in the same integer
    /// encoding as player X and Y.
    /// </summary>
    List<Vector2Int> mBossTargets;

    //Spawning Items
    float[,] heightMap;
    /// <summary>
    /// Mean of all height map samples; only tiles below it can receive generated objects.
    /// </summary>
    float averageHeightMap;

    // Heal Players Over Time
    public float HeathIncreaseSpeed;
    /// <summary>
    /// Seconds left until the next heal tick; reset to HeathIncreaseSpeed each time it expires.
    /// </summary>
    private float mHeathIncreaseDelta;

    void Start()
    {
        mHeathIncreaseDelta = HeathIncreaseSpeed;
        Console.Clear();

        mPlayers = new Dictionary<NetworkConnection, LocalPlayer>();
        mEntityChunks = new Dictionary<Vector2Int, List<Entity>>();
        mPlayerStats = new Dictionary<NetworkConnection, PlayerStats>();

        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        // The file must hold a Settings element with Port and MaxPlayers children, each with a
        // value attribute; a missing node or bad number throws here, before the driver is created.
        doc.Load("ServerConfig.xml");

        System.Xml.XmlNode docNode = doc.SelectSingleNode("Settings");

        ushort port = ushort.Parse(docNode.SelectSingleNode("Port").Attributes["value"].Value);
        int maxPlayers = int.Parse(docNode.SelectSingleNode("MaxPlayers").Attributes["value"].Value);

        // 512 samples per side covers 64 chunks of 8 tiles, the range GenerateChunk reads for
        // chunk coordinates 0 to 63.
        int heightMapSize = 512;
        heightMap = new float[heightMapSize, heightMapSize];

        float scale = 15.0f;
        float total = 0.0f;

        for (int i = 0; i < heightMapSize; i++)
        {
            for (int j = 0; j < heightMapSize; j++)
            {
                // Scaling the normalised index by 15 spans 0 to 15 in noise coordinates, e.g. i =
                // 256 samples at 7.5.
                float result = Mathf.PerlinNoise(((float)i / heightMapSize) * scale, ((float)j / heightMapSize) * scale);
                heightMap[i, j] = result;
                total += result;
            }
        }

        // Dividing by 262144 samples gives the mean used as the placement threshold.
        averageHeightMap = total / (heightMapSize * heightMapSize);

        mBossTargets = new List<Vector2Int>();

        mEntities = new Dictionary<int, Entity>();

        mChunks = new Dictionary<Vector2Int, ChunkPacket>();

        entityIDCurrent = 0;

        mServerDriver = new UdpNetworkDriver(
            new NetworkDataStreamParameter { size = mBufferSize },
            new NetworkConfigParameter
            {
                disconnectTimeoutMS = mDisconnectTimeout,
            });

        var endpoint = NetworkEndPoint.AnyIpv4;
        endpoint.Port = port;

        // Bind returns non-zero on failure, and then the server never listens, though the
        // connection list is still allocated below.
        if (mServerDriver.Bind(endpoint) != 0)
        {
            ConsoleLog($"Failed to bind to port {endpoint.Port}");
        }
        else
        {
            mServerDriver.Listen();
            ConsoleLog("[Info] Server Started on port " + port);
        }

        // maxPlayers is only the initial capacity of this growable list; the Accept loop does not
        // check it.
        mConnections = new NativeList<NetworkConnection>(maxPlayers, Allocator.Persistent);
    }

    private void OnDestroy()
    {
        // Both are native allocations that must be disposed explicitly.
        mServerDriver.Dispose();
        mConnections.Dispose();
    }

    /// <summary>
    /// Adds the entity to the UUID lookup only, so it is in no chunk's entity list; Dictionary.Add
    /// throws if the UUID is already present.
    /// </summary>
    public void RegisterNewEntity(Entity entity)
    {
        mEntities.Add(entity.UUID, entity);
    }

    /// <summary>
    /// If the chunk was never generated, GenerateChunk runs first to create its entity list, which
    /// may itself add portals and spawners before this entity is appended.
    /// </summary>
    public void RegisterNewEntity(Vector2Int chunk, Entity entity)
    {
        mEntities.Add(entity.UUID, entity);

        if(mEntityChunks.ContainsKey(chunk) == false)
        {
            GenerateChunk(chunk.x, chunk.y);
        }
        mEntityChunks[chunk].Add(entity);
    }

    public void SendMessageToAll(PacketBase packet)
    {
        // Default slots left by disconnects are skipped inside SendMessage.
        foreach (NetworkConnection c in mConnections)
        {
            SendMessage(c, packet);
        }
    }

    void Update()
    {
        // Tick
        mHeathIncreaseDelta -= Time.deltaTime;
        // Every HeathIncreaseSpeed seconds, each player below 100 health gains one point and is
        // sent updated stats; players at 100 or above get nothing.
        if (mHeathIncreaseDelta < 0)
        {
            mHeathIncreaseDelta = HeathIncreaseSpeed;
            // Loop through connections
            foreach (KeyValuePair<NetworkConnection, PlayerStats> entry in mPlayerStats)
            {
                // If not full, Incresase health
                if (entry.Value.Health < 100)
                {
                    // Mutating through the entry works because PlayerStats is a reference type, as
                    // the indexer assignments elsewhere also require.
                    entry.Value.Health++; 
                    SendMessage(entry.Key, entry.Value);
                }
            }
        }
    }

    public int GetNewUUID()
    {
        // Pre-increment makes the first id 1, so 0 is never issued.
        return ++entityIDCurrent;
    }

    public void SendMessage(NetworkConnection connection, PacketBase packet)
    {
        // Skips default connections left in disconnected slots.
        if (!connection.IsCreated)
        {
            return;
        }

        // Capacity is the packet body plus 4 bytes for the int PacketID written first, which the
        // receiver reads to dispatch, as the Data case in FixedUpdate does with ReadInt.
        using (DataStreamWriter writer = new DataStreamWriter(packet.PacketSize() + 4, Allocator.Temp))
        {
            writer.Write(packet.PacketID);
            packet.Write(connection, mServerDriver, writer);
            connection.Send(mServerDriver, writer);
        }
    }

    public void BossRangeCheck()
    {

    }

    /// <summary>
    /// Returns the cached chunk for (x, y) or builds one from random rolls and the height map,
    /// adding portals, the boss at the centre chunk and a ring path near it. The key's entity list
    /// is created only on this first build, before anything is added to it.
    /// </summary>
    private ChunkPacket GenerateChunk(int x, int y)
    {
        Vector2Int chunkVec = new Vector2Int(x, y);

        if (mChunks.ContainsKey(chunkVec))
        {
            return mChunks[chunkVec];
        }
        else
        {
            mEntityChunks[chunkVec] = new List<Entity>();
        }

        ChunkPacket chunk = new ChunkPacket();

        chunk.X = x;
        chunk.Y = y;

        const float MAX_ENTITY_NORMAL = 40;
        const float MIN_ENTITY_NORMAL = 8;

        // Distances in chunks from the centre chunk (32, 32), which covers height map centre 256.
        int distDeltaX = Math.Abs(x - 32);
        int distDeltaY = Math.Abs(y - 32);

        int leastDelta = Math.Min(distDeltaX, distDeltaY);
        // Lerp runs from 40 on the centre row or column down to 8 at 32 chunks away, clamped
        // beyond that; e.g. leastDelta 16 gives 24, a 1 in 24 chance per eligible tile.
        int spawnEntityNormal = (int)Mathf.Lerp(MAX_ENTITY_NORMAL, MIN_ENTITY_NORMAL, leastDelta * (1.0f / 32.0f));

        const int halfHeightMap = 512 / 2;
        Vector2Int center = new Vector2Int(halfHeightMap, halfHeightMap);

        for (int i = 0; i < 8; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                // i is the x offset and varies fastest, j the y offset, giving indices 0 to 63.
                int index = i + j * 8;

                // Base layer: about 1 in 100 tiles gets 7, then 1 in 100 of the rest gets 8,
                // otherwise 0; later rules may overwrite it.
                if(UnityEngine.Random.Range(0, 100) == 0)
                {
                    chunk.data[index] = 7;
                }
                else if(UnityEngine.Random.Range(0, 100) == 0)
                {
                    chunk.data[index] = 8;
                }
                else
                {
                    chunk.data[index] = 0;
                }
                // Tile distance from world centre (256, 256) decides which ring a placement falls
                // in.
                float dist = (center - new Vector2Int(x * 8 + i, y * 8 + j)).magnitude;

                // Chunks whose x or y is within 2 of 32 get no height-map objects or portals.
                if (distDeltaX > 2 && distDeltaY > 2)
                {
                    // The bounds check keeps heightMap reads inside 0 to 511; when it fails, only
                    // the portal branches below can apply.
                    if (x >= 0 && x < 64 && y >= 0 && y < 64 &&
                        heightMap[i + x * 8, j + y * 8] < averageHeightMap &&
                        UnityEngine.Random.Range(0, spawnEntityNormal) == 1)
                    {


                        // Nearer rings get higher codes: under 96 tiles gives 5, under 176 gives
                        // 3, under 216 gives 2, farther gives 1.
                        if (dist < 96)
                        {
                            chunk.data[index] = 5;
                        }
                        else if (dist < 176)
                        {
                            chunk.data[index] = 3;
                        }
                        else if (dist < 216)
                        {
                            chunk.data[index] = 2;
                        }
                        else
                        {
                            chunk.data[index] = 1;
                        }
                    }
                    else if (dist < 216 && dist > 176 && UnityEngine.Random.Range(0, 300) == 0)
                    {
                        Entity Portal = new Entity(1);
                        Portal.UUID = GetNewUUID();
                        Portal.Type = 2;
                        Portal.X = Maths.WorldFloatToInt(x * 8 + i);
                        Portal.Y = Maths.WorldFloatToInt(y * 8 + j);

                        mEntityChunks[chunkVec].Add(Portal);

                        // Each portal adds its own PortalSpawner component to this GameObject,
                        // whose Start finds this Server through GetComponent.
                        var newSpawner = this.gameObject.AddComponent<PortalSpawner>();
                        newSpawner.EntityType = 3;
                        newSpawner.MaxEntities = 3;
                        newSpawner.MaxAliveEntities = 2;
                        newSpawner.SpawnTimer = 5;
                        newSpawner.StartHealth = 30;
                        newSpawner.SpawnRad = 2.5f;
                        newSpawner.SpawnerEntity = Portal;
                    }
                    else if (dist < 176 && dist > 96 && UnityEngine.Random.Range(0, 500) == 0)
                    {
                        Entity Portal = new Entity(1);
                        Portal.UUID = GetNewUUID();
                        Portal.Type = 2;
                        Portal.X = Maths.WorldFloatToInt(x * 8 + i);
                        Portal.Y = Maths.WorldFloatToInt(y * 8 + j);

                        mEntityChunks[chunkVec].Add(Portal);

                        var newSpawner = this.gameObject.AddComponent<PortalSpawner>();
                        newSpawner.EntityType = 10;
                        newSpawner.MaxEntities = 10;
                        newSpawner.MaxAliveEntities = 5;
                        newSpawner.StartHealth = 100;
                        newSpawner.SpawnTimer = 5;
                        newSpawner.SpawnRad = 4.5f;
                        newSpawner.SpawnerEntity = Portal;
                    }
                }
            }
        }

        // The boss sits at tile (4, 4) of the centre chunk, world (260, 260); its entity list
        // already exists, so RegisterNewEntity does not re-enter GenerateChunk.
        if (chunk.X == 32 && chunk.Y == 32)
        {
            bossMade = true;
            boss = new Entity(1);
            boss.UUID = GetNewUUID();
            boss.Type = 11;
            boss.health = 400;
            boss.X = Maths.WorldFloatToInt(x * 8 + 4);
            boss.Y = Maths.WorldFloatToInt(y * 8 + 4);
            RegisterNewEntity(chunkVec, boss);
        }

        // Adds a path;
        if (distDeltaX < 4 && distDeltaY < 4)
        {
            int xGlobal = x * 8;
            int xGlobalPlus = xGlobal + 8;
            int yGlobal = y * 8;
            int yGlobalPlus = yGlobal + 8;

            float radius = 24;

            // Walks the circle one degree at a time; each point inside this chunk has an even
            // chance of becoming tile 4, and neighbouring degrees that round to the same tile give
            // it extra rolls.
            for (int i = 0; i < 360; i++)
            {
                int newXLoc = (int)(Mathf.Sin(Mathf.Deg2Rad * i) * radius) + halfHeightMap;
                int newZLoc = (int)(Mathf.Cos(Mathf.Deg2Rad * i) * radius) + halfHeightMap;

                if (xGlobal <= newXLoc && xGlobalPlus > newXLoc)
                {
                    if (yGlobal <= newZLoc && yGlobalPlus > newZLoc)
                    {
                        if (UnityEngine.Random.Range(0, 2) == 0)
                        {
                            // Modulo turns a world tile into a local offset, e.g. world x 280 is
                            // local 0 in chunk 35.
                            int newXLocChunk = newXLoc % 8;
                            int newZLocChunk = newZLoc % 8;

                            int newIndex = newXLocChunk + newZLocChunk * 8;

                            chunk.data[newIndex] = 4;
                        }
                    }
                }
            }
        }

        // Caching here makes later requests for the same key return this chunk unchanged.
        mChunks[chunkVec] = chunk;
        return chunk;
    }

    void FixedUpdate()
    {
        if (bossMade)
        {
            // Every 2 seconds the boss advances one step: style 1 marks all players within 32
            // units, and the next step strikes those spots, so a cycle takes 4 seconds.
            mBossAttackDelta -= Time.deltaTime;
            if (mBossAttackDelta < 0)
            {
                mBossAttackDelta = 2;

                Vector2 bossLoc = new Vector2(Maths.IntToWorldFloat(boss.X), Maths.IntToWorldFloat(boss.Y));

                List<KeyValuePair<NetworkConnection, LocalPlayer>> targetedPlayers = new List<KeyValuePair<NetworkConnection, LocalPlayer>>();

                foreach (KeyValuePair<NetworkConnection, LocalPlayer> entry in mPlayers)
                {
                    Vector2 block = new Vector2(Maths.IntToWorldFloat(entry.Value.X), Maths.IntToWorldFloat(entry.Value.Y)) - bossLoc;

                    if (block.magnitude < 32)
                    {
                        targetedPlayers.Add(entry);
                    }
                }

         

                    if (mBossAttackStyle == 0)
                    {
                        mAttackState = 0;
                        // Integer Random.Range excludes its upper bound, so style 1 is the one
                        // chosen.
                        mBossAttackStyle = UnityEngine.Random.Range(1, 2);
                    }

                    switch (mBossAttackStyle)
                    {
                        case 1:

                            switch (mAttackState)
                            {
                                case 0:

                                    // With no player in range the state stays 0 and targeting
                                    // retries on the next step.
                                    if (targetedPlayers.Count > 0)
                                    {
                                        foreach (KeyValuePair<NetworkConnection, LocalPlayer> cl in targetedPlayers)
                                        {
                                            SendMessageToAll(new Entity(GetNewUUID(), 12, cl.Value.X, cl.Value.Y, 0, 0));
                                            // Targets are the players' positions at marking time
                                            // and do not follow them afterwards.
                                            mBossTargets.Add(new Vector2Int((int)cl.Value.X, (int)cl.Value.Y));
                                        }

                                        mAttackState++;
                                    }

                                    break;

                                case 1:

                                    foreach (Vector2Int vec in mBossTargets)
                                    {
                                        SendMessageToAll(new Entity(GetNewUUID(), 13, (uint)vec.x, (uint)vec.y, 0, 0));

                                        Vector2 vecLoc = new Vector2(Maths.IntToWorldFloat((uint)vec.x), Maths.IntToWorldFloat((uint)vec.y));

                                        foreach (KeyValuePair<NetworkConnection, LocalPlayer> entry in mPlayers)
                                        {
                                            Vector2 block = new Vector2(Maths.IntToWorldFloat(entry.Value.X), Maths.IntToWorldFloat(entry.Value.Y)) - vecLoc;

                                            // A player within 2 units of a marked spot takes 60
                                            // minus armour per covering spot, e.g. armour 9 loses
                                            // 51 health.
                                            if (block.magnitude < 2)
                                            {
                                                mPlayerStats[entry.Key].Health -= 60 - mPlayerStats[entry.Key].armour;
                                                SendMessage(entry.Key, mPlayerStats[entry.Key]);
                                            }
                                        }
                                    }

                                    // Resetting style and targets sends the next step back through
                                    // style selection and state 0.
                                    mBossTargets.Clear();
                                    mBossAttackStyle = 0;

                                    break;

                                default:
                                    break;
                            }

                            break;

                        default:
                            mBossAttackStyle = 0;
                            break;
                    }

            }
        }

        // Pass 1. Update Driver
        mServerDriver.ScheduleUpdate().Complete();

        NetworkConnection connection;
        // Pass 2. Accept Connections
        while ((connection = mServerDriver.Accept()) != default(NetworkConnection))
        {
            // New clients get a fresh player UUID and starting stats, each sent only to them;
            // other clients learn of them when their first player packet is rebroadcast.
            mConnections.Add(connection);
            ConsoleLog("[Info] Accepted a connection");

            // Assign correct UUID
            LocalPlayer entity = new LocalPlayer();
            entity.UUID = GetNewUUID();
            mPlayers.Add(connection, entity);
            SendMessage(connection, entity);

            PlayerStats stats = new PlayerStats("Dick", 80);
            mPlayerStats.Add(connection, stats);
            SendMessage(connection, stats);
        }

        // Pass 3. Handle Connection Events
        for (int i = 0; i < mConnections.Length; i++)
        {
            NetworkConnection c = mConnections[i];

            if (c.IsCreated == false)
            {
                continue;
            }

            NetworkEvent.Type cmd;
            DataStreamReader stream;

            // Drains every queued event for this connection until the driver reports Empty.
            while ((cmd = mServerDriver.PopEventForConnection(mConnections[i], out stream)) != NetworkEvent.Type.Empty)
            {
                // Check what type of message we have just gotten
                switch (cmd)
                {
                    case NetworkEvent.Type.Data:

                        // A fresh reader context starts at the first byte, the packet id written
                        // by the client.
                        DataStreamReader.Context readerCtx = default(DataStreamReader.Context);
                        int packetType = stream.ReadInt(ref readerCtx);

                        switch (packetType)
                        {
                            // Ping Pong
                            case 0: // Ping

                                // Ping is answered with a 4-byte 0, the same id, without going
                                // through SendMessage.
                                DataStreamWriter idMessage = new DataStreamWriter(sizeof(int), Allocator.Temp);
                                idMessage.Write(0);

                                c = mConnections[i];

                                c.Send(mServerDriver, idMessage);

                                break;

                            case 1: // ID Frame Read

                                break;

                            case 2: // Player

                                // The client's reported state replaces the stored player, then
                                // goes to every client, sender included, with PacketID set to 1.
                                LocalPlayer player = new LocalPlayer();

                                player.Read(stream, ref readerCtx);

                                mPlayers[mConnections[i]] = player;

                                Entity e = player;

                                e.PacketID = 1;

                                foreach (NetworkConnection c2 in mConnections)
                                {
                                    SendMessage(c2, e);
                                }

                                break;

                            case 3: // Chunk

                                ChunkRequest req = new ChunkRequest();
                                req.Read(stream, ref readerCtx);

                                // Only mode 0 sends chunk data; the entity list that follows is
                                // read from mEntityChunks, whose entry GenerateChunk has created.
                                switch (req.Mode)
                                {
                                    case 0: // Read
                                        SendMessage(mConnections[i], GenerateChunk(req.X, req.Y));
                                        break;

                                    default:
                                        break;
                                }

                                foreach(Entity chunkEntity in mEntityChunks[new Vector2Int(req.X, req.Y)])
                                {
                                    // Every entity currently in the chunk's list is sent
                                    // individually after the chunk.
                                    SendMessage(mConnections[i], chunkEntity);
                                }

                                break;

                            case 5: // Entity
                                InteractPacket entity = new InteractPacket();
                                entity.Read(stream, ref readerCtx);

                                // Interaction packets from a connection without a player record
                                // are ignored.
                                if (!mPlayers.ContainsKey(mConnections[i]))
                                {
                                    break;
                                }

                                LocalPlayer curLocal = mPlayers[mConnections[i]];

                                // data 1 broadcasts an entity message of type 4 at the player's
                                // position and rotation, even when the target UUID is unknown.
                                if (entity.data == 1)
                                {
                                    SendMessageToAll(new Entity(GetNewUUID(), 4, curLocal.X, curLocal.Y, 0, curLocal.Rotation));
                                }

                                if (!mEntities.ContainsKey(entity.UUID))
                                {
                                    break;
                                }

                                Entity attackedEntity = mEntities[entity.UUID];
                                // The target's chunk, used only to register any loot it drops.
                                Vector2Int chunk = new Vector2Int(
                                    (int)Maths.IntToWorldFloat(attackedEntity.X) / 8,
                                    (int)Maths.IntToWorldFloat(attackedEntity.Y) / 8);

                                switch (entity.data)
                                {
                                    // data 0: the entity hits this player for a fixed amount minus
                                    // armour: 25 for type 3, 40 for type 10, 70 for type 11; e.g.
                                    // armour 5 against type 10 loses 35.
                                    case 0: // Entity Attacks the player

                                        switch (attackedEntity.Type)
                                        {
                                            case 3: // Spawner Spider

                                                mPlayerStats[mConnections[i]].Health -= (25 - mPlayerStats[mConnections[i]].armour);
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);

                                                break;

                                            case 6: // Loot Item

                                                // Picking up loot marks it Type 0 and applies its
                                                // Data: above 4 raises armour, otherwise Sword, only
                                                // if higher than the current value; e.g. armour 6
                                                // ignores Data 5.
                                                attackedEntity.Type = 0;

                                                if (attackedEntity.Data > 4)
                                                {
                                                    if (mPlayerStats[mConnections[i]].armour < attackedEntity.Data)
                                                    {
                                                        mPlayerStats[mConnections[i]].armour = (int)attackedEntity.Data;
                                                    }
                                                }
                                                else
                                                {
                                                    if (mPlayerStats[mConnections[i]].Sword < attackedEntity.Data)
                                                    {
                                                        mPlayerStats[mConnections[i]].Sword = (int)attackedEntity.Data;
                                                    }
                                                }

                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);

                                                break;


                                            case 10: // Casters

                                                mPlayerStats[mConnections[i]].Health -= (40 -mPlayerStats[mConnections[i]].armour);
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);

                                                break;


                                            case 11: // Boss
                                                mPlayerStats[mConnections[i]].Health -= (70 - mPlayerStats[mConnections[i]].armour);
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);
                                                break;

                                        }

                                        break;

                                    case 1: // Player attacks Entity

                                        ConsoleLog(attackedEntity.health.ToString());

                                        // Player damage is 5 plus twice Sword; e.g. Sword 2 deals
                                        // 9, so a 30-health type 3 entity falls on the fourth hit.
                                        attackedEntity.health -= 5 + (2 * mPlayerStats[mConnections[i]].Sword);

                                        if (attackedEntity.health > 0)  // Did not die
                                        {
                                            break;
                                        }


                                        switch (attackedEntity.Type)
                                        {
                                            case 3: // Spawner Spider

                                                // A kill awards score, marks the entity Type 0 so
                                                // its spawner drops it, and broadcasts a type 7
                                                // message at its position.
                                                mPlayerStats[mConnections[i]].Score += 100;
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);
                                                attackedEntity.Type = 0;
                                                SendMessageToAll(new Entity(GetNewUUID(), 7, attackedEntity.X, attackedEntity.Y, 0, 0));

                                                // One kill in 10 drops an item: a 10 in 30 roll
                                                // gives Data 1 or 6, otherwise 0 or 5, each pair
                                                // split evenly between a Sword value and an armour
                                                // value.
                                                if (UnityEngine.Random.Range(0, 10) != 0)
                                                {
                                                    break;
                                                }
                                                else if (UnityEngine.Random.Range(0, 30) < 10)
                                                {
                                                    Entity newEntityItem = new Entity(GetNewUUID(), 6, attackedEntity.X, attackedEntity.Y, (uint)(UnityEngine.Random.Range(0, 2) == 0 ? 1 : 6), 0);

                                                    RegisterNewEntity(chunk, newEntityItem);
                                                    SendMessageToAll(newEntityItem);
                                                    break;
                                                }
                                                else
                                                {
                                                    Entity newEntityItem = new Entity(GetNewUUID(), 6, attackedEntity.X, attackedEntity.Y, (uint)(UnityEngine.Random.Range(0, 2) == 0 ? 0 : 5), 0);
                                                    RegisterNewEntity(chunk, newEntityItem);
                                                    SendMessageToAll(newEntityItem);
                                                    break;
                                                }


                                            case 10: // Casters

                                                mPlayerStats[mConnections[i]].Score += 200;
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);
                                                attackedEntity.Type = 0;
                                                SendMessageToAll(new Entity(GetNewUUID(), 7, attackedEntity.X, attackedEntity.Y, 0, 0));

                                                if (UnityEngine.Random.Range(0, 10) != 0)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    // Type 10 drops are weighted by lootRng: under 5 (1
                                                    // in 6) gives 4 or 9, under 15 (1 in 3) gives 3 or
                                                    // 8, the rest (1 in 2) gives 2 or 7.
                                                    int lootRng = UnityEngine.Random.Range(0, 30);
                                                    if (lootRng < 5)
                                                    {
                                                        Entity newEntityItem = new Entity(GetNewUUID(), 6, attackedEntity.X, attackedEntity.Y, (uint)(UnityEngine.Random.Range(0, 2) == 0 ? 4 : 9), 0);
                                                        RegisterNewEntity(chunk, newEntityItem);
                                                        SendMessageToAll(newEntityItem);
                                                        break;
                                                    }
                                                    else if (lootRng < 15)
                                                    {
                                                        Entity newEntityItem = new Entity(GetNewUUID(), 6, attackedEntity.X, attackedEntity.Y, (uint)(UnityEngine.Random.Range(0, 2) == 0 ? 3 : 8), 0);
                                                        RegisterNewEntity(chunk, newEntityItem);
                                                        SendMessageToAll(newEntityItem);
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        Entity newEntityItem = new Entity(GetNewUUID(), 6, attackedEntity.X, attackedEntity.Y, (uint)(UnityEngine.Random.Range(0, 2) == 0 ? 2 : 7), 0);
                                                        RegisterNewEntity(chunk, newEntityItem);
                                                        SendMessageToAll(newEntityItem);
                                                        break;
                                                    }
                                                }

                                            case 11: // Boss
                                                mPlayerStats[mConnections[i]].Score += 200;
                                                SendMessage(mConnections[i], mPlayerStats[mConnections[i]]);

                                                float bossX = Maths.IntToWorldFloat(attackedEntity.X);
                                                float bossY = Maths.IntToWorldFloat(attackedEntity.Y);

                                                attackedEntity.Type = 0;
                                                // Clearing bossMade stops the attack loop; ten type
                                                // 7 messages are then scattered within 3 units of
                                                // the boss.
                                                bossMade = false;

                                                for (int j = 0; j < 10; j++)
                                                {
                                                    uint x = Maths.WorldFloatToInt(UnityEngine.Random.Range(bossX + 3, bossX - 3));
                                                    uint y = Maths.WorldFloatToInt(UnityEngine.Random.Range(bossY + 3, bossY - 3));

                                                    SendMessageToAll(new Entity(GetNewUUID(), 7, x, y, 0, 0));
                                                }
                                                break;

                                            default:
                                                break;
                                        }

                                        break;

                                    default:
                                        break;
                                }

                                break;

                            default:
                                break;
                        }
                        break;

                    case NetworkEvent.Type.Disconnect:
                        // The departing player goes out with Type 0 and PacketID 1 so other
                        // clients can remove it; its slot is reset to default first, so
                        // SendMessage skips the closed connection.
                        LocalPlayer cur = mPlayers[mConnections[i]];
                        cur.PacketID = 1;
                        cur.Type = 0;

                        mPlayers.Remove(mConnections[i]);
                        mPlayerStats.Remove(mConnections[i]);
                        mConnections[i] = default(NetworkConnection);
                        ConsoleLog("[Info] Client got disconnected from server");

                        // Tell the other players that a player got disconnected
                        foreach (NetworkConnection c2 in mConnections)
                        {
                            SendMessage(c2, cur);
                        }

                        break;

                    default:
                        break;
                }
            }
        }
    }

    public static void ConsoleLog(string text)
    {
        // Writes to the process console, the same console Start clears.
        Console.WriteLine(text);
    }
}
