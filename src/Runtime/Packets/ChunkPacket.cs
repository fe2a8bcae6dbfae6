using Unity.Networking.Transport;

// 8 x 8 tiles of the world, sent to a client
public class ChunkPacket : PacketBase
{
    public int X;
    public int Y;

    // Tile i, j is at i + j * 8
    public byte[] data = new byte[64];

    public ChunkPacket()
    {
        PacketID = 3;
    }

    public override int PacketSize()
    {
        // X and Y at 4 bytes each, then the tiles: 8 + 64 = 72.
        return 2 * 4 + data.Length;
    }

    public override void Write(NetworkConnection connection, UdpNetworkDriver driver, DataStreamWriter writer)
    {
        writer.Write(X);
        writer.Write(Y);
        // Sent with no length prefix.
        writer.Write(data);
    }
}
