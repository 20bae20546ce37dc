using System;
using System.IO;
using SirenDesktop;
using Xunit;

// SIREN_HOME is read once, when Config is first touched; the runner sets it to a temporary folder.
public class InstallerTests
{
    [Fact]
    public void ConnectIsSavedAndReadBack()
    {
        var config = Config.Load();
        config.Url = "http://127.0.0.1:5000/api//".TrimEnd('/');
        config.Token = "secret";
        config.Save();
        var read = Config.Load();
        Assert.Equal("http://127.0.0.1:5000/api", read.Url);
        Assert.Equal("secret", read.Token);
        Assert.True(read.Ready);
    }

    [Fact]
    public void InstallCopiesTheExeAndUninstallRemovesIt()
    {
        Assert.False(Installer.IsInstalledCopy);
        Installer.Install(false);
        Assert.True(File.Exists(Path.Combine(Installer.Folder, "SirenDesktop.exe")));
        Installer.Uninstall();
        Assert.False(Directory.Exists(Installer.Folder));
    }
}
