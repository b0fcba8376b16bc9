/*
 * Connect, Disconnect and Send are virtual and return 0 unless a derived class overrides them.
 */
namespace AlnoVia
{
    public class VelviVelProtocol
    {
        public virtual uint Connect()
        {
            return 0;
        }
        public virtual uint Disconnect()
        {
            return 0;
        }
        public virtual uint Send(byte[] data)
        {
            return 0;
        }
    }
}
