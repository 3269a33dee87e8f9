/*
 * Numbering starts at 1: File is 1, Catalog 2, Blob 3, Signer 4 and Cert 5, so zero has no name.
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum UnionChoice
    {
        File = 1,

        Catalog,

        Blob,

        Signer,

        Cert
    }
}
