using Unity.Networking.Transport;

// A client asks for a chunk (packet 3); Mode 0 reads it
public class ChunkRequest
{
    public int X;
    public int Y;
    public int Mode;

    public void Read(DataStreamReader stream, ref DataStreamReader.Context context)
    {
        X = stream.ReadInt(ref context);
        Y = stream.ReadInt(ref context);
        // Order must match the client's bytes: X, Y, then Mode, 4 bytes each.
        Mode = stream.ReadInt(ref context);
    }
}
