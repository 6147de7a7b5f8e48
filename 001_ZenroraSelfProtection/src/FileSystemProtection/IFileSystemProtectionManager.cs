using System.Collections.Generic;
using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.FileSystemProtection
{
    public interface IFileSystemProtectionManager
    {
        /// <summary>
        /// Returns the device's file-system protection ruleset.
        /// </summary>
        IReadOnlyList<FileSystemRule> BuildRules();
    }
}
