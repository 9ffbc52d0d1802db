/*
 * Checks that the installer adds its extra access entry only once, however often Install runs, and
 * that Uninstall leaves just the default entries. The service's Security registry value is read
 * back as SDDL access entries for the comparison.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using TelraRia;
using Xunit;

public class ProjectInstallerTests
{
    private const string SERVICE_KEY = @"System\CurrentControlSet\Services\AgilentGpib32RenamerService";
    private const string DEFAULT_ENTRIES = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

    /// <summary>
    /// The path is a fresh temp folder, so each run starts with an empty registry and no Security
    /// value.
    /// </summary>
    static ProjectInstallerTests()
    {
        // Mono's registry reads it at its first use, which no other test makes.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    }

    private static string Entries()
    {
        byte[] value = (byte[])Registry.LocalMachine.OpenSubKey(SERVICE_KEY + @"\Security").GetValue("Security");
        return new RawSecurityDescriptor(value, 0).GetSddlForm(AccessControlSections.Access);
    }

    [Fact]
    public void InstallGrantsOnceAndUninstallRemovesOnlyTheGrant()
    {
        ProjectInstaller installer = new ProjectInstaller();
        // Before the service key exists, the test expects Install to throw NullReferenceException.
        Assert.Throws<NullReferenceException>(delegate { installer.Install(new Hashtable()); });
        Registry.LocalMachine.CreateSubKey(SERVICE_KEY).Close();
        installer.Install(new Hashtable());
        installer.Install(new Hashtable());
        Assert.Contains("NI-488", (string)Registry.LocalMachine.OpenSubKey(SERVICE_KEY).GetValue("Description"));
        Assert.Equal(DEFAULT_ENTRIES + "(A;;LCLOCR;;;AU)", Entries());

        installer.Uninstall(new Hashtable());
        Assert.Equal(DEFAULT_ENTRIES, Entries());
    }
}
