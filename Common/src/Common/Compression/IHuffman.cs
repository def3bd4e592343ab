using Common.IO;

namespace Common.Compression
{
    /// <summary>
    /// A Huffman code over items of type T.
    /// </summary>
    public interface IHuffman<T>
    {
        /// <summary>
        /// A trailing partial byte of the code reaches the buffer only on Flush or Dispose.
        /// </summary>
        void Encode(BitStreamWriter bsw, T t);
        T Decode(BitStreamReader bsr);
        void SaveCodebook(SerializationBuffer sb, Writer<T> writer);
    }
}
