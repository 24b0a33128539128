    
/*
 * Reuses the eight-byte ready and sync-flag layout of C31PreloadCoder unchanged, forwarding both
 * constructors.
 */
namespace SyncNetWork
{
    public class C41PreloadCoder : C31PreloadCoder
    {

        public C41PreloadCoder(bool isReady, RecieveSyncRequestEventArgs e) : base(isReady, e) { }
        public C41PreloadCoder(byte[] btArray) : base(btArray) { }
        
    }
}
