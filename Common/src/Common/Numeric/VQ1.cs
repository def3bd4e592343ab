namespace Common.Numeric
{
    /// <summary>
    /// A scalar quantizer's codebook read from a file (ReadCodebook); CODEBOOK[i] is the value of codeword i.
    /// It is ChunkVQ under the name its readers use.
    /// </summary>
    public class VQ1 : ChunkVQ
    {
    }
}
