/*
 * Runs one monster portal on the server. A countdown creates entities of EntityType at random
 * points around SpawnerEntity, registers them with the Server on the same GameObject and announces
 * them to all clients. It tracks its own live entities and drops any whose Type becomes 0. Once
 * its quota is spent and none remain, it clears the portal and removes itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class PortalSpawner : MonoBehaviour
{
    [SerializeField]
    public int MaxEntities, MaxAliveEntities;
    public float SpawnTimer;
    public float SpawnRad;
    public float SpawnDelta;
    public int EntityType;
    public Server server;
    public int StartHealth;
    public Entity SpawnerEntity;
    List<Entity> mAliveEntities;

    void Start()
    {
        server = GetComponent<Server>();
        mAliveEntities = new List<Entity>();
        SpawnDelta = SpawnTimer;
    }

    public void Update()
    {
        SpawnDelta -= Time.deltaTime;

        // Walking backwards lets RemoveAt drop killed entries without skipping the one that shifts
        // into the freed index.
        for (int i = mAliveEntities.Count - 1; i >= 0; i--)
        {
            if (mAliveEntities[i].Type == 0)
            {
                mAliveEntities.RemoveAt(i);
            }
        }

        if (MaxEntities <= 0 && mAliveEntities.Count == 0)
        {
            SpawnerEntity.Type = 0;
            server.SendMessageToAll(new Entity(server.GetNewUUID(), 8, SpawnerEntity.X, SpawnerEntity.Y, 0, 0));
            Destroy(this);
            return;
        }

        // SpawnDelta is not reset while a cap blocks spawning, so a spawn happens on the first
        // frame a slot frees.
        if (SpawnDelta < 0)
        {
            if (mAliveEntities.Count < MaxAliveEntities)
            {
                // With quota 3 and cap 2, two spawns leave quota 1 and block until one of them
                // dies.
                if (MaxEntities >= mAliveEntities.Count)
                {
                    MaxEntities--;
                    SpawnDelta = SpawnTimer;

                    float x = Maths.IntToWorldFloat(SpawnerEntity.X);
                    float y = Maths.IntToWorldFloat(SpawnerEntity.Y);

                    x = x + Random.Range(-SpawnRad, SpawnRad);
                    y = y + Random.Range(-SpawnRad, SpawnRad);

                    Entity newEntity = new Entity(server.GetNewUUID(), EntityType, Maths.WorldFloatToInt(x), Maths.WorldFloatToInt(y), 0, 0);
                    newEntity.health = StartHealth;
                    // Chunks are 8 world units wide, e.g. x = 250.7 gives chunk 31.
                    Vector2Int chunk = new Vector2Int((int)x / 8, (int)y / 8);

                    mAliveEntities.Add(newEntity);
                    server.RegisterNewEntity(chunk, newEntity);

                    server.SendMessageToAll(new Entity(server.GetNewUUID(), 5, newEntity.X, newEntity.Y, 0, 0));
                }
            }
        }
    }
}
