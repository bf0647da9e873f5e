/*
 * Initializes the LibVLC core, then continues WPF startup while a thread-pool task keeps a
 * start-menu shortcut pointing at the running executable. The shortcut task is fire-and-forget,
 * and any failure inside it is swallowed, so it cannot stop startup.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace PlayerIV;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base startup creates any window, so LibVLC is ready before a player can be
        // built.
        Core.Initialize();
        _ = System.Threading.Tasks.Task.Run(EnsureStartMenuShortcut);
        base.OnStartup(e);
    }

    // Keep a Windows start-menu shortcut pointing at the current build.
    private static void EnsureStartMenuShortcut()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var lnk = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PlayerIV.lnk");
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic sc = shell.CreateShortcut(lnk);
            // CreateShortcut loads an existing link's properties, so a link already aimed at this
            // executable (compared case-insensitively) is left alone; otherwise it is rewritten.
            if (System.IO.File.Exists(lnk) && string.Equals((string)sc.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) return;
            sc.TargetPath = exe;
            sc.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
            sc.IconLocation = exe + ",0";
            sc.Description = "PlayerIV - Media player";
            sc.Save();
        }
        catch { }
    }

}
