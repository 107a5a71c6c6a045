// Stand-in for Windows' security identifiers (IdentityReference, SecurityIdentifier, WindowsIdentity),
// which throw PlatformNotSupportedException on Linux.
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        public abstract string Value { get; }
    }

    public sealed class SecurityIdentifier : IdentityReference
    {
        private readonly string value;

        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
        {
            // Only AuthenticatedUserSid is known here and domainSid is ignored, whereas .NET on
            // Windows builds the identifiers of other well-known types too.
            switch (sidType)
            {
                case WellKnownSidType.AuthenticatedUserSid:
                    value = "S-1-5-11";
                    break;
                default:
                    throw new NotSupportedException("The stand-in SecurityIdentifier does not know " + sidType + ".");
            }
        }

        internal SecurityIdentifier(string value)
        {
            this.value = value;
        }

        public override string Value
        {
            get
            {
                return value;
            }
        }
    }

    public sealed class WindowsIdentity
    {
        private WindowsIdentity()
        {
        }

        // The Unix user, under the identifier authority that Samba gives Unix users.
        public SecurityIdentifier User
        {
            get
            {
                return new SecurityIdentifier("S-1-22-1-" + getuid());
            }
        }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
