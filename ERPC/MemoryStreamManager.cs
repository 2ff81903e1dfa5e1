/*
 * Holds one shared pool of recyclable memory streams for all message buffers.
 */
using Microsoft.IO;

namespace ERPC
{
    class MemoryStreamManager
    {
        public static RecyclableMemoryStreamManager Instance { set; get; }
            = new RecyclableMemoryStreamManager();
    }
}
