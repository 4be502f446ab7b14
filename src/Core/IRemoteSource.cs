/*
 * Fetches remote files and checks them. The HTTP source opens a response stream, and ReadAllAsync
 * reads that stream whole into memory. ReadSignedAsync fetches a file and its ".sig", verifies the
 * pair against an XML RSA key and only then decodes the text. HashMatches compares a computed hash
 * with the hex string given in a manifest.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelleVel.Core
{
    /// <summary>What ClientUpdater and SelfUpdater fetch through.</summary>
    public interface IRemoteSource
    {
        /// <summary>Opens url for reading; throws when the server fails it.</summary>
        Task<Stream> OpenReadAsync(string url, CancellationToken ct);
    }

    /// <summary>The real source over HTTP, used wherever null is handed in.</summary>
    public sealed class HttpRemoteSource : IRemoteSource
    {
        /// <summary>
        /// A single static client is shared by every HttpRemoteSource instance.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<Stream> OpenReadAsync(string url, CancellationToken ct)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to the
            // caller rather than buffered here.
            HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // On a failing status the response is disposed before rethrowing, because the caller
            // gets no stream to close.
            try { response.EnsureSuccessStatusCode(); }
            catch { response.Dispose(); throw; }
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Reading, signature checks and hashes shared by ClientUpdater and SelfUpdater.</summary>
    internal static class Remote
    {
        public static async Task<byte[]> ReadAllAsync(IRemoteSource source, string url, CancellationToken ct)
        {
            using (Stream input = await source.OpenReadAsync(url, ct).ConfigureAwait(false))
            using (var buffer = new MemoryStream())
            {
                await input.CopyToAsync(buffer, 81920, ct).ConfigureAwait(false);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads url and its signature url + ".sig" (RSA, SHA-256, PKCS#1) and returns the text
        /// only when the signature verifies with publicKey.
        /// </summary>
        public static async Task<string> ReadSignedAsync(IRemoteSource source, string url, string publicKey, CancellationToken ct)
        {
            byte[] data = await ReadAllAsync(source, url, ct).ConfigureAwait(false);
            byte[] signature;
            // Any failure to fetch the signature is reported as a SignatureException.
            try { signature = await ReadAllAsync(source, url + ".sig", ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A cancellation stays a cancellation instead of being reported as a missing
                // signature.
                ct.ThrowIfCancellationRequested();
                throw new SignatureException("The signature of " + url + " is missing: " + ex.Message);
            }
            // This check runs after both downloads, so an empty key fails only once the data and
            // signature are fetched.
            if (string.IsNullOrEmpty(publicKey)) throw new SignatureException("No public key is configured.");
            using (RSA rsa = RSA.Create())
            {
                try { rsa.FromXmlString(publicKey); }
                catch (CryptographicException ex) { throw new SignatureException("The configured public key is invalid: " + ex.Message); }
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new SignatureException("The signature of " + url + " does not verify.");
            }
            // The text is decoded only after verification, so callers never receive unverified
            // content.
            return Encoding.UTF8.GetString(data);
        }

        public static bool HashMatches(byte[] hash, string expectedHex)
        {
            // For bytes {0xAB, 0x01}, ToString gives "AB-01", which becomes "AB01" and matches
            // "ab01" regardless of case.
            return string.Equals(BitConverter.ToString(hash).Replace("-", ""), expectedHex, StringComparison.OrdinalIgnoreCase);
        }
    }
}
