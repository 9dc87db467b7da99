using System;
using System.IO;

/// <summary>
/// Opens the embedded table of hidden strings that StringLookup reads. The hidden strings and the
/// way to read them are not in this source, so this decodes nothing.
/// </summary>
internal static class HiddenStringTable
{
    internal static Stream Open(Stream stream)
    {
        throw new NotSupportedException("The hidden string table is not in this source.");
    }
}
