using Unity.Networking.Transport;

// A client's player meets an entity (packet 5): data 0 the entity hits the player, 1 the player attacks it
public class InteractPacket
{
    public int UUID;
    public int data;

    public void Read(DataStreamReader stream, ref DataStreamReader.Context context)
    {
        UUID = stream.ReadInt(ref context);
        // Order must match the client's bytes: UUID, then data.
        data = stream.ReadInt(ref context);
    }
}
