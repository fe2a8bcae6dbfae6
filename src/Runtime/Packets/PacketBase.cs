using Unity.Networking.Transport;

// A message to a client: Server.SendMessage writes the PacketID, then the packet writes its own bytes
public abstract class PacketBase
{
    /// <summary>
    /// Written by Server.SendMessage before Write, so Write leaves it out.
    /// </summary>
    public int PacketID;

    // The bytes that Write writes after the PacketID
    public abstract int PacketSize();

    public abstract void Write(NetworkConnection connection, UdpNetworkDriver driver, DataStreamWriter writer);
}
