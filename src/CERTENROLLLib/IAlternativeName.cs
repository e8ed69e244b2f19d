/*
 * Declares a read-only COM interface for an alternative name from the certificate enrollment
 * library, exposing its kind, its string value and its raw data in a chosen encoding.
 */
namespace CERTENROLLLib
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("728AB313-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
    public interface IAlternativeName
    {
        [DispId(0x60020003)]
        CERTENROLLLib.AlternativeNameType Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)] get; }
        [DispId(0x60020004)]
        string strValue { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)] get; }
        /// <summary>
        /// IndexerName makes this indexer appear as RawData; the Encoding argument selects how the
        /// raw bytes are rendered into the returned BSTR string.
        /// </summary>
        [IndexerName("RawData"), DispId(0x60020006)]
        string this[[In] CERTENROLLLib.EncodingType Encoding] { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)] get; }
    }
}
