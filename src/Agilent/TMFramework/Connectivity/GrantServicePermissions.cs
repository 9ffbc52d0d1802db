using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Agilent.TMFramework.Connectivity
{
    ///<summary>
    /// GrantServicePermissions:
    ///     Lets Authenticated Users send the service the router commands, which the SCM passes
    ///     only from users that the service's security descriptor allows.
    ///</summary>
    internal class GrantServicePermissions
    {
        /// <summary>SERVICE_QUERY_STATUS | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL</summary>
        private const int GRANTED_ACCESS = 0x0004 | 0x0080 | 0x0100;

        /// <summary>The SCM's descriptor for a new service.</summary>
        private const string DEFAULT_DESCRIPTOR = "O:SYG:SYD:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";

        public void SetPermissions(string serviceName)
        {
            ChangeGrant(serviceName, true);
        } // SetPermissions

        public void UnsetPermissions(string serviceName)
        {
            ChangeGrant(serviceName, false);
        } // UnsetPermissions

        /// <summary>
        /// Adds or removes the grant in the descriptor that the SCM keeps in the registry.
        /// </summary>
        private static void ChangeGrant(string serviceName, bool granted)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\" + serviceName + @"\Security"))
            {
                byte[] value = key.GetValue("Security") as byte[];
                RawSecurityDescriptor descriptor = value == null ? new RawSecurityDescriptor(DEFAULT_DESCRIPTOR) : new RawSecurityDescriptor(value, 0);
                RawAcl acl = descriptor.DiscretionaryAcl;
                CommonAce grant = new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, GRANTED_ACCESS, new SecurityIdentifier("S-1-5-11"), false, null);

                // Entries are equal when their binary forms are.
                int index = acl.Count - 1;
                while (index >= 0 && !acl[index].Equals(grant))
                {
                    index--;
                }
                if (granted == (index >= 0))
                {
                    return;
                }

                if (granted)
                {
                    acl.InsertAce(acl.Count, grant);
                }
                else
                {
                    acl.RemoveAce(index);
                }
                value = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(value, 0);
                key.SetValue("Security", value, RegistryValueKind.Binary);
            }
        } // ChangeGrant
    } // class GrantServicePermissions

} // namespace Agilent.TMFramework.Connectivity
