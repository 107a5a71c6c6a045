// Stand-in for Windows' key access rules (CryptoKeyRights, CryptoKeyAccessRule, CryptoKeySecurity), absent from .NET on Linux.
// The binary form of the security descriptor is its SDDL text in UTF-8, with one access entry per rule.
using System.Security.Principal;
using System.Text;

namespace System.Security.AccessControl
{
    [Flags]
    public enum CryptoKeyRights
    {
        /// <summary>
        /// Only GenericRead is defined here, unlike .NET's CryptoKeyRights, which has many more
        /// rights.
        /// </summary>
        GenericRead = unchecked((int)0x80000000)
    }

    public sealed class CryptoKeyAccessRule
    {
        public CryptoKeyAccessRule(IdentityReference identity, CryptoKeyRights cryptoKeyRights, AccessControlType type)
        {
            IdentityReference = identity;
            CryptoKeyRights = cryptoKeyRights;
            AccessControlType = type;
        }

        public IdentityReference IdentityReference { get; }

        public CryptoKeyRights CryptoKeyRights { get; }

        public AccessControlType AccessControlType { get; }
    }

    public sealed class CryptoKeySecurity
    {
        private string sddl = "D:";

        public void SetSecurityDescriptorBinaryForm(byte[] binaryForm)
        {
            sddl = Encoding.UTF8.GetString(binaryForm);
        }

        public void AddAccessRule(CryptoKeyAccessRule rule)
        {
            string type = rule.AccessControlType == AccessControlType.Allow ? "A" : "D";
            sddl += string.Format("({0};;0x{1:X};;;{2})", type, (int)rule.CryptoKeyRights, rule.IdentityReference.Value);
        }

        public byte[] GetSecurityDescriptorBinaryForm()
        {
            return Encoding.UTF8.GetBytes(sddl);
        }
    }
}
