namespace Common.IO
{
    /// <summary>
    /// Writes items of type T to a SerializationBuffer and reads them back; Read throws
    /// EndOfStreamException at the end of the data.
    /// </summary>
    public interface ISerializer<T>
    {
        T Read(SerializationBuffer sb);
        void Write(SerializationBuffer sb, T t);
    }

    /// <summary>
    /// An item that writes itself to a SerializationBuffer; ReadBinary reads the next item,
    /// or returns null at the end of the data.
    /// </summary>
    public interface IReadWriteBinary
    {
        object ReadBinary(SerializationBuffer sb);
        void WriteBinary(SerializationBuffer sb);
    }

    /// <summary>
    /// Function form of ISerializer.Read, for passing a reader without an object.
    /// </summary>
    public delegate T Reader<T>(SerializationBuffer sb);

    /// <summary>
    /// Function form of ISerializer.Write.
    /// </summary>
    public delegate void Writer<T>(SerializationBuffer sb, T t);
}
