/*
 * Reuses the M1PreloadCoder frame layout unchanged, forwarding both constructors.
 */
namespace SyncNetWork
{
    public class M2PreloadCoder : M1PreloadCoder
    {
        public M2PreloadCoder(byte[] btArray) : base (btArray) { }

        public M2PreloadCoder(ItemType type, byte[] btArray) : base (type, btArray) { }
    }
}
