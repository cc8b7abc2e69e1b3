// STAND-IN for FiddlerCore's CertMaker: a root certificate made with BouncyCastle (Mono lacks
// CertificateRequest) and added to the CurrentUser My store. Mono's store keeps the certificate
// only, not its private key (HasPrivateKey is false once read back); the stand-in signs nothing
// with it, as it decrypts no HTTPS. It is trusted when it also stands in the CurrentUser Root store.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Fiddler
{
  public static class CertMaker
  {
    private const string RootName = "DO_NOT_TRUST_ProxyStandInRoot";

    private static X509Certificate2 Find(StoreName storeName)
    {
      var store = new X509Store(storeName, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      try
      {
        return store.Certificates.Cast<X509Certificate2>().FirstOrDefault(IsRoot);
      }
      finally
      {
        store.Close();
      }
    }

    private static void Change(StoreName storeName, Action<X509Store> change)
    {
      var store = new X509Store(storeName, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadWrite);
      try
      {
        change(store);
      }
      finally
      {
        store.Close();
      }
    }

    private static bool IsRoot(X509Certificate2 certificate)
    {
      return certificate.GetNameInfo(X509NameType.SimpleName, false) == RootName;
    }

    public static bool rootCertExists()
    {
      return Find(StoreName.My) != null;
    }

    public static bool rootCertIsTrusted()
    {
      var root = Find(StoreName.My);
      var trusted = Find(StoreName.Root);
      return root != null && trusted != null && root.Thumbprint == trusted.Thumbprint;
    }

    public static X509Certificate2 GetRootCertificate()
    {
      return Find(StoreName.My);
    }

    public static bool createRootCert()
    {
      var random = new SecureRandom();
      var keyGenerator = new RsaKeyPairGenerator();
      keyGenerator.Init(new KeyGenerationParameters(random, 2048));
      var keys = keyGenerator.GenerateKeyPair();

      var generator = new X509V3CertificateGenerator();
      var name = new X509Name("CN=" + RootName + ", O=Proxy stand-in");
      generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
      generator.SetIssuerDN(name);
      generator.SetSubjectDN(name);
      generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
      generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
      generator.SetPublicKey(keys.Public);
      generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(0));
      generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
      var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

      var pkcs12 = new Pkcs12StoreBuilder().Build();
      pkcs12.SetKeyEntry("root", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
      using (var pfx = new System.IO.MemoryStream())
      {
        pkcs12.Save(pfx, new char[0], random);
        var root = new X509Certificate2(pfx.ToArray(), string.Empty, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
        Change(StoreName.My, store => store.Add(root));
      }
      return true;
    }

    public static bool trustRootCert()
    {
      var root = Find(StoreName.My);
      if (root == null)
        return false;
      Change(StoreName.Root, store => store.Add(new X509Certificate2(root.RawData)));
      return true;
    }

    public static bool removeFiddlerGeneratedCerts(bool removeRoot)
    {
      // The root in the My store is removed even when removeRoot is false; only its copy in the
      // Root store is then kept. FiddlerCore keeps the root when removeRoot is false.
      Change(StoreName.My, store => RemoveAll(store));
      if (removeRoot)
        Change(StoreName.Root, store => RemoveAll(store));
      return true;
    }

    private static void RemoveAll(X509Store store)
    {
      foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(IsRoot).ToList())
        store.Remove(certificate);
    }
  }
}
