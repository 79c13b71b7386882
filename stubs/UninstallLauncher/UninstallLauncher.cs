/*
 * Stand-in for the uninstaller, which is not part of this project: it holds the named mutex
 * Global\DictationUninstall, starts UpgradeSupport.exe from the staging folder given as the only
 * argument (default: its own folder), waits for it and prints its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class UninstallLauncher {
  static int Main(string[] args) {
    var staging = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
    using (new Mutex(true, @"Global\DictationUninstall"))
    using (var upgrade = Process.Start(new ProcessStartInfo(Path.Combine(staging, "UpgradeSupport.exe")) { UseShellExecute = false, WorkingDirectory = staging })) {
      upgrade.WaitForExit();
      Console.WriteLine(upgrade.ExitCode);
      return upgrade.ExitCode;
    }
  }
}
