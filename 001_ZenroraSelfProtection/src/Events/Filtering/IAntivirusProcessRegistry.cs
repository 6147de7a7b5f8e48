namespace Zenrora.SelfProtection.Events.Filtering
{
    public interface IAntivirusProcessRegistry
    {
        /// <summary>
        /// Returns true with the vendor display name when
        /// <paramref name="processImagePath"/> matches a known antivirus
        /// entry.
        /// </summary>
        bool TryGetAntivirusVendor(string processImagePath, out string vendor);
    }
}
