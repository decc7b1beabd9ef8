using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZendeRix.Helper;

/// <summary>
/// PelbeVan's own certificates for the PWA hosts' https: a local CA ("PelbeVan Local CA") that each
/// phone installs once, and a server certificate for this PC's addresses signed by it. Kept beside
/// the PWA token key; the server certificate renews by itself before it runs out or when the PC's
/// addresses change.
/// </summary>
public static class PwaHttpsCertificate
{
    const string CaName = "CN=PelbeVan Local CA, O=PelbeVan";
    static readonly object _lock = new();
    static X509Certificate2 _server;

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "https");
    static string CaFile => Path.Combine(Folder, "pelbevan-ca.pfx");
    static string ServerFile => Path.Combine(Folder, "pelbevan-server.pfx");

    public static string LastError { get; private set; } = "";

    /// <summary>Set up: the CA and a server certificate are on this PC.</summary>
    public static bool IsConfigured => File.Exists(CaFile) && File.Exists(ServerFile);

    public static DateTime? CaExpires => Load(CaFile)?.NotAfter;

    public static DateTime? ServerExpires => Load(ServerFile)?.NotAfter;

    /// <summary>The CA in DER form, for phones to install (the /cert page); null when not set up.</summary>
    public static byte[] CaCertificateDer()
    {
        using var ca = Load(CaFile);
        return ca?.Export(X509ContentType.Cert);
    }

    static X509Certificate2 Load(string file)
    {
        try { return File.Exists(file) ? X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Creates the CA when missing or running out within a month, and a server certificate for this
    /// PC's current addresses when missing, older than the CA, running out within a month or not
    /// covering an address. False, with <see cref="LastError"/>, when it can't.
    /// </summary>
    public static bool EnsureCertificates()
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var ca = Load(CaFile);
                if (ca == null || !ca.HasPrivateKey || ca.NotAfter < DateTime.Now.AddDays(30))
                {
                    using var caKey = RSA.Create(3072);
                    var req = new CertificateRequest(CaName, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                    req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                    ca = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                    File.WriteAllBytes(CaFile, ca.Export(X509ContentType.Pfx));
                    File.Delete(ServerFile);
                }

                var names = LocalAddresses();
                var server = Load(ServerFile);
                if (server == null || server.NotAfter < DateTime.Now.AddDays(30) || server.NotBefore < ca.NotBefore
                    || !names.All(n => server.MatchesHostname(n)))
                {
                    using var key = RSA.Create(2048);
                    var req = new CertificateRequest("CN=" + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddDnsName("localhost");
                    san.AddDnsName(Environment.MachineName);
                    san.AddIpAddress(IPAddress.Loopback);
                    foreach (var ip in names.Where(n => IPAddress.TryParse(n, out _)))
                        san.AddIpAddress(IPAddress.Parse(ip));
                    req.CertificateExtensions.Add(san.Build());
                    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    // Phones accept a server certificate of at most 825 days; a year renews well before.
                    DateTimeOffset notAfter = DateTimeOffset.Now.AddYears(1);
                    if (notAfter > ca.NotAfter) notAfter = ca.NotAfter;
                    byte[] serial = RandomNumberGenerator.GetBytes(16);
                    serial[0] &= 0x7F;
                    using var signed = req.Create(ca, DateTimeOffset.Now.AddDays(-1), notAfter, serial);
                    using var withKey = signed.CopyWithPrivateKey(key);
                    File.WriteAllBytes(ServerFile, withKey.Export(X509ContentType.Pfx));
                    _server = null;
                }
                LastError = "";
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>The server certificate with its key for the hosts' TLS, renewed first when due; null when not set up.</summary>
    public static X509Certificate2 ServerCertificate()
    {
        if (!IsConfigured)
            return null;
        lock (_lock)
        {
            if (_server != null && _server.NotAfter > DateTime.Now.AddDays(30))
                return _server;
        }
        EnsureCertificates();
        lock (_lock)
            return _server ??= Load(ServerFile);
    }

    /// <summary>This PC's IPv4 addresses on interfaces that are up (not loopback).</summary>
    static List<string> LocalAddresses()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(a.Address.ToString());
            }
        }
        catch { }
        return list.Distinct().ToList();
    }

    /// <summary>Whether the CA is in this user's trusted root store.</summary>
    public static bool IsTrustedOnThisPc()
    {
        try
        {
            using var ca = Load(CaFile);
            if (ca == null) return false;
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count > 0;
        }
        catch { return false; }
    }

    /// <summary>Adds the CA (public part only) to this user's trusted roots; Windows asks the user to confirm.</summary>
    public static bool TrustOnThisPc()
    {
        try
        {
            using var ca = Load(CaFile);
            if (ca == null) { LastError = "The certificate is not set up."; return false; }
            using var pub = X509CertificateLoader.LoadCertificate(ca.Export(X509ContentType.Cert));
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(pub);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>Deletes the certificates and takes the CA out of this user's trusted roots. False when a file stays.</summary>
    public static bool Remove()
    {
        lock (_lock)
        {
            var errors = new List<string>();
            try
            {
                using var ca = Load(CaFile);
                if (ca != null)
                {
                    using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);
                    foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false))
                        store.Remove(c);
                }
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            foreach (var file in new[] { ServerFile, CaFile })
            {
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception ex) { errors.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            _server = null;
            LastError = string.Join("; ", errors);
            return !File.Exists(CaFile) && !File.Exists(ServerFile);
        }
    }
}
