using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace Solvivan;

/// <summary>Poner un fichero en la cesta en cada SO.</summary>
public static class Sistema
{
    /// <summary>Envía una ruta sea fichero o carpeta al reciclaje del SO.</summary>
    public static void EnviarAPapelera(string ruta)
    {
        if (OperatingSystem.IsWindows()) { PapeleraWindows(ruta); return; }
        if (OperatingSystem.IsMacOS())
        {
            // Mac: el Finder la manda a su papelera.
            var info = new ProcessStartInfo("/usr/bin/osascript")
            { UseShellExecute = false, RedirectStandardError = true };
            info.ArgumentList.Add("-e");
            // The path goes inside an AppleScript string literal, so backslashes are doubled first
            // and then quotes escaped; the reverse order would double the backslashes added for
            // the quotes.
            info.ArgumentList.Add("tell application \"Finder\" to delete POSIX file \""
                + ruta.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            var osa = Process.Start(info)!;
            // Waits at most 15 s; a Finder that has not answered by then is stopped and reported.
            if (!osa.WaitForExit(15000))
            { osa.Kill(); throw new IOException("No se pudo enviar a la papelera: el Finder no responde."); }
            if (osa.ExitCode != 0) throw new IOException(osa.StandardError.ReadToEnd());
            return;
        }
        // Linux: «gio trash»; si falla o no está, se mueve a mano a la papelera del escritorio.
        try
        {
            var gio = new ProcessStartInfo("gio")
            { UseShellExecute = false, RedirectStandardError = true };
            gio.ArgumentList.Add("trash");
            gio.ArgumentList.Add(ruta);
            var p = Process.Start(gio)!;
            p.WaitForExit(15000);
            // Any non-zero exit, a timeout, or gio not existing falls through to the manual move
            // below.
            if (p.ExitCode == 0) return;
        }
        catch { }
        string carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "Trash", "files");
        Directory.CreateDirectory(carpeta);
        // A timestamp suffix keeps two trashings of the same name from colliding, e.g.
        // "informe.docx 20240102-130455"; two within the same second still collide and the move
        // throws.
        string destino = Path.Combine(carpeta, Path.GetFileName(ruta) + " "
            + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        if (Directory.Exists(ruta)) Directory.Move(ruta, destino);
        else File.Move(ruta, destino);
        // The .trashinfo entry beside it lets file managers show the item and restore it.
        string carpetaInfo = Path.Combine(Path.GetDirectoryName(carpeta)!, "info");
        Directory.CreateDirectory(carpetaInfo);
        File.WriteAllText(Path.Combine(carpetaInfo, Path.GetFileName(destino) + ".trashinfo"), "[Trash Info]\nPath="
            + Uri.EscapeDataString(Path.GetFullPath(ruta)).Replace("%2F", "/")
            + "\nDeletionDate=" + DateTime.Now.ToString("s") + "\n");
    }

    /// <summary>Windows: SHFileOperation con deshacer, que la deja en la papelera de reciclaje.</summary>
    private static void PapeleraWindows(string ruta)
    {
        var op = new SHFILEOPSTRUCT
        {
            wFunc = 0x0003,   // FO_DELETE
            pFrom = ruta + "\0\0",
            fFlags = 0x0054,  // FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT
        };
        int r = SHFileOperationW(ref op);
        if (r != 0) throw new IOException($"No se pudo enviar a la papelera (código {r}).");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Field order and types must match the native struct exactly; fFlags is a 16-bit field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    public static async Task Copiar(Control desde, string texto)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(desde)?.Clipboard;
            // Failures and controls without a top-level are ignored, so copying never throws to
            // the caller.
            if (clipboard != null) await clipboard.SetTextAsync(texto);
        }
        catch { }
    }
}
