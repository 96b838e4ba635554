using System.IO.MemoryMappedFiles;
using System.Text;

namespace ThinkIt.ShareMem
{
    /// <summary>
    /// A named shared-memory block holding one text: a 4-byte length, then the text in UTF-8.
    /// ReadMMF reads the block that the last MyShareMem opened.
    /// </summary>
    public class MyShareMem
    {
        const int Size = 1 << 20;
        static MemoryMappedFile block;

        public MyShareMem(string name)
        {
            block = MemoryMappedFile.CreateOrOpen(name, Size);
        }

        public void WriteMMF(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (MemoryMappedViewAccessor view = block.CreateViewAccessor())
            {
                view.Write(0, bytes.Length);
                view.WriteArray(4, bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// "" when nothing was written yet.
        /// </summary>
        public static string ReadMMF()
        {
            using (MemoryMappedViewAccessor view = block.CreateViewAccessor())
            {
                byte[] bytes = new byte[view.ReadInt32(0)];
                view.ReadArray(4, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }

    /// <summary>
    /// Reads blocks that other programs write.
    /// </summary>
    public static class ShareMem
    {
        public static void Read(ref byte[] data, int offset, int length, string name)
        {
            using (MemoryMappedFile other = MemoryMappedFile.OpenExisting(name))
            using (MemoryMappedViewAccessor view = other.CreateViewAccessor())
            {
                view.ReadArray(offset, data, 0, length);
            }
        }
    }
}
