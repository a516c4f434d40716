/*
 * Byte-backed ASUR message kinds; after SendTask = 0, the rest take the values 1 to 4 in order.
 */
namespace SelroTia.Services.ASUR
{
    public enum AsurMessageType : byte
    {
        SendTask = 0,

        InAck,

        Middle,

        OutAck,

        Final
    }
}
