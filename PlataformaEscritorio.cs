// Solvivan - aplicación de escritorio (Avalonia)

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>
/// Elige la plataforma de escritorio según el sistema operativo.
/// </summary>
public static class PlataformaEscritorio
{
    /// <summary>La plataforma correcta según el sistema en que estemos.</summary>
    public static IPlataforma Detectar() =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new PlataformaWindowsEscritorio() :
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX)     ? new PlataformaMac() :
                                                              new PlataformaLinux();
}

/// <summary>
/// Windows: identificador del equipo y ruta del ejecutable.
/// </summary>
internal sealed class PlataformaWindowsEscritorio : IPlataforma
{
    public string IdEquipo()
    {
        // El GUID que Windows asigna en la instalación; identifica la máquina.
        try
        {
            // The value is read through reg.exe with its output redirected and no console window
            // shown.
            var p = Process.Start(new ProcessStartInfo("reg", "query HKLM\\SOFTWARE\\Microsoft\\Cryptography /v MachineGuid")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            string salida = p!.StandardOutput.ReadToEnd();
            // The output has already been read to the end above, so this wait only bounds how long
            // the process can still take to exit.
            p.WaitForExit(3000);
            // Only a 36-character hexadecimal GUID with hyphens after MachineGuid REG_SZ is
            // accepted; anything else returns an empty string.
            Match m = Regex.Match(salida, @"MachineGuid\s+REG_SZ\s+([0-9a-fA-F-]{36})");
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Falls back to an empty string when the runtime does not report the executable path.
    /// </summary>
    public string RutaEjecutable => Environment.ProcessPath ?? "";
}
