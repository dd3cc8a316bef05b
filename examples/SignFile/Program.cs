// Does the native key storage provider's part, which is not built here: creates the interop class
// and calls it on a loaded container. Usage: SignFile.exe <SERIAL>.cer <file>
using eSignerCSP.Interop;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("Usage: SignFile.exe <SERIAL>.cer <file>");
            return 1;
        }

        ISignerCSP csp = new SignerCSP();
        // The certificate file name, such as SERIAL.cer, is used unchanged as the container name
        // in every interop call.
        var container = args[0];
        Console.WriteLine("Key algorithm: 0x" + csp.GetKeyAlgorithm(container).ToString("X4"));
        Console.WriteLine("Key type:      " + csp.GetKeytype(container));
        Console.WriteLine("Key length:    " + csp.GetKeyLength(container));
        Console.WriteLine("Modulus:       " + csp.extractKeyModulus(container));
        Console.WriteLine("Exponent:      " + csp.getPublicExponentFromInterop(container));

        byte[] hash;
        // The whole file is read into memory. SignHash receives the base64 of its 32-byte SHA-256.
        using (var sha256 = SHA256.Create()) hash = sha256.ComputeHash(File.ReadAllBytes(args[1]));
        var signature = csp.SignHash(container, Convert.ToBase64String(hash));
        Console.WriteLine("Signature:     " + signature);
        // A null signature ends the run with 1 before verification.
        if (signature == null) return 1;

        var cert = new X509Certificate2(Convert.FromBase64String(csp.GetCertEncoded(container)));
        // The signature is checked against the certificate's RSA public key with PKCS#1 v1.5
        // padding and SHA-256, independently of the interop. The exit code is 0 only if this check
        // passes.
        var valid = cert.GetRSAPublicKey().VerifyHash(hash, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Console.WriteLine("Verified with " + cert.Subject + ": " + valid);
        return valid ? 0 : 1;
    }
}
