using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SharedCS
{
    /// <summary>
    /// Checks a file's Authenticode signature with the framework: the signer's certificate counts
    /// when its chain builds. CreateFromSignedFile does not check the file's digest against the
    /// signature, as WinVerifyTrust would.
    /// </summary>
    public class WinTrust
    {
        public X509Certificate2Collection getValidCerts(string path)
        {
            X509Certificate2Collection certs = new X509Certificate2Collection();
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (CryptographicException)
            {
                // not signed
                return certs;
            }
            using (X509Chain chain = new X509Chain())
            {
                // Mono fetches no revocation lists, so an online check never succeeds there
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (chain.Build(cert))
                    certs.Add(cert);
            }
            return certs;
        }
    }
}
