/*
 * Hashes a whole file with the given HashAlgorithm at construction and hands out copies of the
 * digest; FileHash_SHA1.CalcHash does this with SHA-1 in one call.
 */
using System.Security.Cryptography;

namespace Zenrora.CrossSolution.Misc
{
    public class FileHash
    {
        private readonly List<byte> _hash = [];

        public FileHash(HashAlgorithm hashAlgorithm, string fileName)
        {
            using var fileStream = File.OpenRead(fileName);
            var calculatedHash = hashAlgorithm.ComputeHash(fileStream);
            _hash.Clear();
            _hash.AddRange(calculatedHash);
        }

        /// <summary>
        /// Builds a new array on every read, so callers cannot change the stored digest.
        /// </summary>
        public byte[] hash { get => [.. _hash]; }
    }

    public class FileHash_SHA1(string fileName) : FileHash(SHA1.Create(), fileName)
    {
        public static byte[] CalcHash(string fileName)
        {
            var result = new FileHash_SHA1(fileName);
            return result.hash;
        }
    }
}
