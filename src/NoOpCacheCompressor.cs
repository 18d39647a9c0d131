/*
 * Implements the cache compressor by copying bytes unchanged in both directions, so cached data is
 * stored uncompressed and tagged with the encoding name NoOp.
 */
using Telerik.Reporting.Services.Engine;

namespace Talrenia.TelerikReporting;

public class NoOpCacheCompressor : ICompressor
{
    public string EncodingType => "NoOp";

    public void Compress(Stream source, Stream destination)
    {
        source.CopyTo(destination);
    }

    public void Decompress(Stream source, Stream destination)
    {
        source.CopyTo(destination);
    }
}
