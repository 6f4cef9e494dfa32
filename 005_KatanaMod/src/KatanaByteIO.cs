namespace KatanaMod
{
    /// <summary>
    /// Byte output for the KatanaNetCodec writers. Implemented by structs over a network buffer,
    /// or over an array in tests; the codec takes them by ref, so no boxing and no copies.
    /// </summary>
    internal interface IKatanaByteSink
    {
        void Put(byte b);
    }

    /// <summary>Byte input for the KatanaNetCodec readers; see <see cref="IKatanaByteSink"/>.</summary>
    internal interface IKatanaByteSource
    {
        byte Take();
    }
}
