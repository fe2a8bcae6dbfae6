/*
 * Sends a player's name and four counters as packet 4: a 4-byte UTF-8 byte count, the name's
 * bytes, then health, armour, sword and score as ints.
 */
using System.Text;
using Unity.Networking.Transport;

public class PlayerStats : PacketBase
{
    public string Name;
    public int Health;
    public int armour;
    public int Sword;
    public int Score;

    public PlayerStats(string name, int health)
    {
        PacketID = 4;
        Name = name;
        Health = health;
    }

    public override int PacketSize()
    {
        // This must equal what Write writes; a 4-byte name gives 4 + 4 + 4 x 4 = 24.
        return 4 + Encoding.UTF8.GetByteCount(Name) + 4 * 4;
    }

    public override void Write(NetworkConnection connection, UdpNetworkDriver driver, DataStreamWriter writer)
    {
        byte[] name = Encoding.UTF8.GetBytes(Name);
        writer.Write(name.Length);
        writer.Write(name);
        writer.Write(Health);
        writer.Write(armour);
        writer.Write(Sword);
        writer.Write(Score);
    }
}
