/*
 * Carries one world entity as six 4-byte fields in the order UUID, Type, X, Y, Data, Rotation,
 * which Write and Read share and PacketSize counts (6 x 4 = 24 bytes); X and Y are fixed-point
 * positions in the Maths scale. Read leaves health as it was, and Write never sends it.
 */
using Unity.Networking.Transport;

// Anything in the world (players, mobs, portals, loot, effects); Type 0 is gone
public class Entity : PacketBase
{
    public int UUID;
    public int Type;
    public uint X;
    public uint Y;
    public uint Data;
    public float Rotation;

    // Server-side only, not sent
    public int health;

    /// <summary>
    /// The caller picks the ID: the six-field constructor passes 1 and LocalPlayer passes 2.
    /// </summary>
    public Entity(int packetID)
    {
        PacketID = packetID;
    }

    public Entity(int uuid, int type, uint x, uint y, uint data, float rotation) : this(1)
    {
        UUID = uuid;
        Type = type;
        X = x;
        Y = y;
        Data = data;
        Rotation = rotation;
    }

    public override int PacketSize()
    {
        return 6 * 4;
    }

    public override void Write(NetworkConnection connection, UdpNetworkDriver driver, DataStreamWriter writer)
    {
        writer.Write(UUID);
        writer.Write(Type);
        writer.Write(X);
        writer.Write(Y);
        writer.Write(Data);
        writer.Write(Rotation);
    }

    public void Read(DataStreamReader stream, ref DataStreamReader.Context context)
    {
        UUID = stream.ReadInt(ref context);
        Type = stream.ReadInt(ref context);
        X = stream.ReadUInt(ref context);
        Y = stream.ReadUInt(ref context);
        Data = stream.ReadUInt(ref context);
        Rotation = stream.ReadFloat(ref context);
    }
}
