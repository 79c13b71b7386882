/*
 * Releases the installed application before an in-place upgrade. StopForUpdate asks every running
 * process started from the given executable to close its main window, waits a bounded time, and
 * reports whether none is left running. Nothing is killed: a process that stays keeps the upgrade
 * from touching any file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class UninstallSupport {
  /// <summary>
  /// How long the processes get to exit after the close request.
  /// </summary>
  const int WaitMilliseconds = 10000;

  /// <summary>
  /// True when no process started from that path is running any more, false when one is still
  /// there after the wait.
  /// </summary>
  internal static bool StopForUpdate(string application) {
    var full = Path.GetFullPath(application);
    foreach (var process in Running(full)) using (process) process.CloseMainWindow();
    var watch = Stopwatch.StartNew();
    while (true) {
      var left = Running(full);
      foreach (var process in left) process.Dispose();
      if (left.Count == 0) return true;
      if (watch.ElapsedMilliseconds >= WaitMilliseconds) return false;
      Thread.Sleep(200);
    }
  }

  /// <summary>
  /// Processes whose main module is the given file; a process that exits or can't be read while
  /// it is looked at is passed over.
  /// </summary>
  static List<Process> Running(string application) {
    var result = new List<Process>();
    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(application))) {
      try {
        if (!process.HasExited && string.Equals(process.MainModule?.FileName, application, StringComparison.OrdinalIgnoreCase)) { result.Add(process); continue; }
      } catch (Exception) { }
      process.Dispose();
    }
    return result;
  }
}
