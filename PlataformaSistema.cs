using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Solvivan;

/// <summary>Mac: el UUID que el Mac ya tiene («ioreg»), sin pedirle nada a nadie.</summary>
internal sealed class PlataformaMac : IPlataforma
{
    public string IdEquipo()
    {
        try
        {
            // El UUID que Apple ya le ha puesto a ESTE Mac, leído de «ioreg».
            var p = Process.Start(new ProcessStartInfo(
                "/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            { RedirectStandardOutput = true, UseShellExecute = false });
            // ReadToEnd comes before WaitForExit so a full output pipe cannot stall the child
            // while we wait on it.
            string s = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            var m = Regex.Match(s, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
            // If the UUID line is missing or the tool fails, the generic platform id is used
            // instead, so a value is always returned.
            return m.Success ? m.Groups[1].Value : new PlataformaGenerica().IdEquipo();
        }
        catch { return new PlataformaGenerica().IdEquipo(); }
    }

    public string RutaEjecutable => Environment.ProcessPath ?? "";
}

/// <summary>Linux: «machine-id», que es un número único creado al instalar.</summary>
internal sealed class PlataformaLinux : IPlataforma
{
    public string IdEquipo()
    {
        try
        {
            if (File.Exists("/etc/machine-id"))
            {
                // Trim drops the trailing newline; an empty file falls through to the generic id.
                string id = File.ReadAllText("/etc/machine-id").Trim();
                if (id.Length > 0) return id;
            }
        }
        catch { }
        return new PlataformaGenerica().IdEquipo();
    }

    public string RutaEjecutable => Environment.ProcessPath ?? "";
}
