using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Valvivio.Cryptography
{
    internal static class KeyHelper
    {
        /// <summary>
        /// 4 is the Windows DACL_SECURITY_INFORMATION flag, which selects only the access-control
        /// list of a security descriptor.
        /// </summary>
        private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

        /// <summary>
        /// Set security permissions governing access to the key
        /// </summary>
        /// <param name="key">Cryptographic key object</param>
        /// <param name="identity">Security identity property</param>
        /// <param name="rights">Key use rights</param>
        /// <param name="type">Access type</param>
        internal static void SetFileAccess(this CngKey key, IdentityReference identity, CryptoKeyRights rights, AccessControlType type)
        {
            key.SetFileAccess(new IdentityReference[] { identity }, rights, type);
        }

        /// <summary>
        /// Set security permissions governing access to the key
        /// </summary>
        /// <param name="key">Cryptographic key object</param>
        /// <param name="identities">List of IdentityReference to be given access</param>
        /// <param name="rights">Key use rights</param>
        /// <param name="type">Access type</param>
        internal static void SetFileAccess(this CngKey key, IEnumerable<IdentityReference> identities, CryptoKeyRights rights, AccessControlType type)
        {
            try
            {
                // The current descriptor is read first so new rules are added to the existing
                // ones, not put in their place.
                CngProperty prop = key.GetProperty("Security Descr", DaclSecurityInformation);
                CryptoKeySecurity sec = new CryptoKeySecurity();
                sec.SetSecurityDescriptorBinaryForm(prop.GetValue());

                foreach (IdentityReference identity in identities)
                {
                    sec.AddAccessRule(new CryptoKeyAccessRule(identity, rights, type));
                }

                // Persist writes the descriptor to the stored key. The DACL flag limits the write
                // to the access list.
                CngProperty cngp = new CngProperty(prop.Name, sec.GetSecurityDescriptorBinaryForm(), CngPropertyOptions.Persist | DaclSecurityInformation);

                key.SetProperty(cngp);
            }
            catch (Exception ex)
            {
                // On failure the key keeps its earlier permissions, and the caller is not told.
                Logging.WriteWarning(string.Format("Could not access the security description property for the provided key.{0}Key: {1}{0}Exception caught was: {2}", Environment.NewLine, key.KeyName, ex.ToString()));
            }
        }

        internal static SecurityIdentifier GetLogonUserSID()
        {
            WindowsIdentity cuser = WindowsIdentity.GetCurrent();
            return cuser.User;
        }
    }
}
