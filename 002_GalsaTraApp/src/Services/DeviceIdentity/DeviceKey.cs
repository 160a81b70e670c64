/*
 * This computer's device key: an ECDSA P-256 key of this installation, kept in the data folder
 * (PKCS#8 PEM, readable by its user only), and the id of the certificate the cloud gave its public
 * key (CoworkingClient.Device), kept beside it. Signatures are ES256 in DER form, base64url
 * without padding, the form in which a signed payload travels next to its signature.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Services.DeviceIdentity;

public sealed class DeviceKey
{
    private readonly ECDsa _key;
    private readonly string _certFile;

    private DeviceKey(ECDsa key, string certFile)
    {
        _key = key;
        _certFile = certFile;
    }

    /// <summary>The key kept in the folder, made and written there the first time.</summary>
    public static DeviceKey Load(string folder)
    {
        Directory.CreateDirectory(folder);
        string keyFile = Path.Combine(folder, "device_key.pem");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
        else
        {
            File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem(), new UTF8Encoding(false));
            if (!OperatingSystem.IsWindows())
                try { File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
        }
        return new DeviceKey(key, Path.Combine(folder, "device_certificate_id.txt"));
    }

    /// <summary>The public key as standard base64 of its SubjectPublicKeyInfo.</summary>
    public string PublicKeySpki => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>The id of this key's certificate; null until the cloud certified it.</summary>
    public string? CertificateId
    {
        get
        {
            try { var s = File.Exists(_certFile) ? File.ReadAllText(_certFile).Trim() : ""; return s.Length > 0 ? s : null; }
            catch { return null; }
        }
    }

    /// <summary>Keeps the certificate id the cloud returned; true when there was one.</summary>
    public bool Certified(string? devcertId)
    {
        if (string.IsNullOrEmpty(devcertId)) return false;
        File.WriteAllText(_certFile, devcertId, new UTF8Encoding(false));
        return true;
    }

    /// <summary>ES256 over the bytes, DER, base64url.</summary>
    public string Sign(byte[] bytes) =>
        B64u(_key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    /// <summary>Base64url without padding: '+' and '/' become '-' and '_'.</summary>
    public static string B64u(byte[] bytes) =>
        Convert.ToBase64String(bytes ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
