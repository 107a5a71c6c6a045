// Stand-in for the Windows local machine certificate store, which .NET on Linux limits to read-only Root and
// CertificateAuthority stores. It hands on to .NET's own store of the same name for the current user, which on Linux is
// read-write, keeps private keys, and whose Root store is trusted when chains are built.
// Outside any namespace, so that the library finds it first and reaches .NET's X509Store by its full name.
using System;
using System.Security.Cryptography.X509Certificates;

internal sealed class X509Store : IDisposable
{
    private readonly System.Security.Cryptography.X509Certificates.X509Store store;

    public X509Store(StoreLocation storeLocation) : this(StoreName.My, storeLocation)
    {
    }

    public X509Store(StoreName storeName, StoreLocation storeLocation)
    {
        store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, StoreLocation.CurrentUser);
    }

    public X509Certificate2Collection Certificates
    {
        get
        {
            return store.Certificates;
        }
    }

    // The current user's store is made on first use.
    public void Open(OpenFlags flags)
    {
        store.Open(flags & ~OpenFlags.OpenExistingOnly);
    }

    public void Add(X509Certificate2 certificate)
    {
        store.Add(certificate);
    }

    public void Remove(X509Certificate2 certificate)
    {
        store.Remove(certificate);
    }

    public void Dispose()
    {
        store.Dispose();
    }
}
