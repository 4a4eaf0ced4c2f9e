/*
 * A byte buffer with a time delta; the parameterless form allocates 11 bytes.
 */
namespace TalleZa;

public struct Packet
{
    public byte[] content;
    public uint deltaTime;

    public Packet() : this(11) { }

    public Packet(int size)
    {
        deltaTime = 0;
        content = new byte[size];
    }
}
