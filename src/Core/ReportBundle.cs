using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace AccessKit.Core;

/// <summary>F11: zips the log, the dump and the screenshots into one file to send in.</summary>
public static class ReportBundle
{
    /// <summary>On a worker thread zips AccessKit.log, AccessKit_dump.log and screenshots/ (those
    /// that exist) into AccessKit_report_yyyyMMdd-HHmmss.zip in the mod's folder, then says
    /// "Report saved, name" or "Report failed, reason".</summary>
    public static void Begin(Action<string> say)
    {
        var worker = new Thread(() =>
        {
            string result;
            try
            {
                string folder = AppContext.BaseDirectory;
                string file = "AccessKit_report_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                using (var zip = ZipFile.Open(Path.Combine(folder, file), ZipArchiveMode.Create))
                {
                    Add(zip, Logger.LogPath, "AccessKit.log");
                    Add(zip, Dump.DumpPath, "AccessKit_dump.log");
                    string shots = Path.Combine(folder, "screenshots");
                    if (Directory.Exists(shots))
                        foreach (string shot in Directory.GetFiles(shots))
                            Add(zip, shot, "screenshots/" + Path.GetFileName(shot));
                }
                result = "Report saved, " + file;
            }
            catch (Exception ex)
            {
                result = "Report failed, " + ex.Message;
            }
            Logger.Info("Report", result);
            say(result);
        }) { IsBackground = true, Name = "AccessKit report" };
        worker.Start();
    }

    /// <summary>Copies a file that may still be written to (the log) into the zip.</summary>
    private static void Add(ZipArchive zip, string path, string entryName)
    {
        if (!File.Exists(path)) return;
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var entry = zip.CreateEntry(entryName).Open();
        source.CopyTo(entry);
    }
}
