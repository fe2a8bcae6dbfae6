// The client's own player: sent to it when it joins, and sent back by it as its update
public class LocalPlayer : Entity
{
    /// <summary>
    /// Packet 2, with the same six fields as Entity.
    /// </summary>
    public LocalPlayer() : base(2)
    {
    }
}
