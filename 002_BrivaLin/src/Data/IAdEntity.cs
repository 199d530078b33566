/*
 * Small interfaces that directory entity classes combine to expose a GUID and DN, a parent link,
 * members, names and encrypted data. Shared code can then work through these interfaces without
 * knowing the concrete entity type.
 */
using System.Collections.Generic;

namespace BrivaLin.Data
{
    public interface IKSEntity
    {
        string ADGUID { get; set; }
        string DNPath { get; set; }
    }

    public interface IKSEntityParent
    {
        string ParentGUID { get; set; }
    }

    public interface IKSMembers : IKSEntity
    {
        /// <summary>
        /// Only a getter, so callers change the list's contents but never replace the list.
        /// </summary>
        IList<string> Members { get; }
    }

    public interface IDisplayName
    {
        string DisplayName { get; set; }
    }

    public interface IAttributeRanges
    {
        /// <summary>
        /// A caller checks HasAttributeRanges first, then asks NextAttribute for the next attribute
        /// name to read.
        /// </summary>
        bool HasAttributeRanges { get; }
        string NextAttribute();
    }

    public interface IEncryptedData
    {
        string EncryptedData { get; set; }
    }

    public interface IAdNames
    {
        string Firstname { get; set; }
        string Lastname { get; set; }
        string SamAcctName { get; set; }
    }

    public interface IAdDomain : IKSEntity
    {
        string DomainName { get; }
        bool IsForestRoot { get; }
    }
}
