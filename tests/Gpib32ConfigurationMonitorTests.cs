/*
 * Tests the monitor against a local gpib32 folder, reseeded before each test with a router file
 * holding "router" and gpib-32.dll holding "vendor A". Each test gets a new monitor whose messages
 * are appended to m_messages as enum names, each followed by a space, so one assertion compares
 * the whole sequence raised.
 */
using System;
using System.IO;
using System.Threading;
using Agilent.TMFramework.Connectivity;
using Xunit;

public class Gpib32ConfigurationMonitorTests : IDisposable
{
    private readonly Gpib32ConfigurationMonitor m_monitor;
    private string m_messages = "";

    /// <summary>Lays the router and a third party's file in the folder of the tests' App.config.</summary>
    internal static void LayFolder()
    {
        Directory.CreateDirectory("gpib32");
        // Deleting any leftover thirdparty file means each test starts without one; File.Delete
        // does nothing when the file is absent.
        File.Delete("gpib32/gpib-32.thirdparty.dll");
        File.WriteAllText("gpib32/gpib-32.agilent.dll", "router");
        File.WriteAllText("gpib32/gpib-32.dll", "vendor A");
    }

    public Gpib32ConfigurationMonitorTests()
    {
        LayFolder();
        m_monitor = Gpib32ConfigurationMonitor.CreateConfigurationMonitor();
        m_monitor.ConfigurationMessage += new Gpib32ConfigurationDelegate(OnMessage);
    }

    public void Dispose()
    {
        m_monitor.Dispose();
    }

    private void OnMessage(Gpib32Configuration config, string message)
    {
        m_messages += config + " ";
    }

    /// <summary>The messages raised, once the watcher has settled.</summary>
    private string Settled()
    {
        // Two seconds covers the monitor's 500 ms settle delay after the last watcher event.
        Thread.Sleep(2000);
        return m_messages;
    }

    [Fact]
    public void ThirdPartyWriteIsMovedAsideOnceAndWhilePausedOnResume()
    {
        m_monitor.StartAgilentRouter();
        File.WriteAllText("gpib32/gpib-32.dll", "vendor B");
        Assert.Equal("AgilentRouterSet ThirdPartyGpib32Renamed ", Settled());
        Assert.Equal("vendor B", File.ReadAllText("gpib32/gpib-32.thirdparty.dll"));
        Assert.Equal("router", File.ReadAllText("gpib32/gpib-32.dll"));

        m_monitor.PauseMonitor();
        File.WriteAllText("gpib32/gpib-32.dll", "vendor C");
        // While paused, the settle timer still fires but CheckGpib32 does nothing, so no message
        // is added and "vendor C" stays as gpib-32.dll until ResumeMonitor.
        Assert.Equal("AgilentRouterSet ThirdPartyGpib32Renamed ", Settled());
        m_monitor.ResumeMonitor();
        Assert.Equal("AgilentRouterSet ThirdPartyGpib32Renamed ThirdPartyGpib32Renamed ", Settled());
        Assert.Equal("vendor C", File.ReadAllText("gpib32/gpib-32.thirdparty.dll"));
    }

    [Fact]
    public void MissingRouterAndUnsetRouterMoveNothing()
    {
        // StopAgilentRouter returns at once because the router was never set. StartAgilentRouter
        // then throws while reading the missing router, before any file moves, so no message is
        // raised.
        m_monitor.StopAgilentRouter();
        File.Delete("gpib32/gpib-32.agilent.dll");
        Assert.Throws<FileNotFoundException>(new Action(m_monitor.StartAgilentRouter));

        Assert.Equal("vendor A", File.ReadAllText("gpib32/gpib-32.dll"));
        Assert.False(File.Exists("gpib32/gpib-32.thirdparty.dll"));
        Assert.Equal("", m_messages);
    }
}
