/*
 * Main reads the command line in a fixed order: uninstall, checking an update manifest file and
 * rendering a snapshot each do their job and exit, while saving a server address and token goes on
 * to a normal start. A normal start hands off to the installer unless this is the installed copy
 * or a --portable run. Otherwise it claims a session-local named mutex so only one tray runs; a
 * later launch signals the running copy through a named event and quits. The first copy builds the
 * Tray inside a WPF application.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
namespace SirenDesktop
{
public static class Program
{
const string AppId="Siren.Desktop";
static Mutex instance;             // held for the life of the process
[DllImport("shell32.dll",CharSet=CharSet.Unicode)]  // so the taskbar groups us
// and our toasts carry our own name
static extern int SetCurrentProcessExplicitAppUserModelID(string id);
[STAThread]
public static void Main(string[] args)
{
    SetCurrentProcessExplicitAppUserModelID(AppId);
    // The OR adds TLS 1.2 while keeping whatever protocols are already enabled.
    ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
    if(args.Contains("--uninstall")){Installer.Uninstall();return;}
    int verify=Array.IndexOf(args,"--verify-manifest");
    if(verify>=0&&verify+1<args.Length)
    {
        // A null release means the manifest was refused, with the reason in why; the exit code is
        // 1 then and 0 otherwise.
        var release=Updater.Read(File.ReadAllText(args[verify+1]),
            new Uri("https://update.check/download/desktop.json"),out var why);
        Console.WriteLine(release!=null?"ok "+release.Version:"refused: "+why);
        Environment.ExitCode=release==null?1:0;
        return;
    }
    int shot=Array.IndexOf(args,"--render");
    if(shot>=0&&shot+1<args.Length)
    {
        // Snapshots use "fa" unless --en is among the arguments.
        Snapshots.Draw(args[shot+1],args.Contains("--en")?"en":"fa");return;
    }
    // The server address and token are saved before the mutex is taken, so a
    // second launch still stores them.
    int connect=Array.IndexOf(args,"--connect");
    // Needs both the address and the token after the flag; a trailing slash is trimmed, so
    // "host/api//" is saved as "host/api".
    if(connect>=0&&connect+2<args.Length)
    {
        var config=Config.Load();
        config.Url=args[connect+1].TrimEnd('/');config.Token=args[connect+2];
        config.Save();
    }
    // Only a portable run goes on from outside the installed copy; anything
    // else installs itself.
    if(!args.Contains("--portable")&&!Installer.IsInstalledCopy)
    {Installer.Install(args.Contains("--updated"));return;}
    // A session-local name gives each user a tray of their own; a run with
    // SIREN_HOME set gets a name of its own, for tests.
    var name=Environment.GetEnvironmentVariable("SIREN_HOME")==null
        ?"Local\\SirenDesktop":"Local\\SirenDesktopTest";
    // first is true only when this call created the mutex.
    instance=new Mutex(false,name,out var first);
    if(!first)
    {
        // A second launch asks the first to show itself, unless it was
        // started in the background.
        if(!args.Contains("--background")&&EventWaitHandle.TryOpenExisting(name+"Show",out var hello))
            hello.Set();
        return;
    }
    // Auto-reset, so each Set from a later launch wakes one wait and then clears by itself.
    Tray.ShowSignal=new EventWaitHandle(false,EventResetMode.AutoReset,name+"Show");
    // Closing windows does not end the process; it runs until Shutdown is called.
    var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
    // A click on a control must not be able to kill the icon in the tray,
    // which is the only way back into anything.
    app.DispatcherUnhandledException+=(_,e)
        =>{Config.Log("error: "+e.Exception);e.Handled=true;};
    // The tray is built once the dispatcher is running, and Run blocks until shutdown.
    app.Startup+=(_,_)=>new Tray(args.Contains("--background")){
        JustUpdated=args.Contains("--updated")}.Start();
    app.Run();
}
}
}
