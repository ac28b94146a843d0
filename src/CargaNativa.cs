using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PalabraProhibida;

// La libvosk.dll de Windows trae sus propias DLLs de las que depende, y el cargador de Windows
// no las encuentra solo. LoadLibraryExW con LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR busca esas
// dependencias en la carpeta de la propia DLL.
internal static class CargaNativa
{
    private const uint BuscarJuntoALaDll = 0x0000_0008;   // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryExW(string ruta, nint reservado, uint opciones);

    internal static bool Cargar(string carpetaPlugin)
    {
        // Searches every subfolder. If there are several copies, the first one returned is used.
        string[] dlls = Directory.GetFiles(carpetaPlugin, "libvosk.dll", SearchOption.AllDirectories);
        if (dlls.Length == 0)
        {
            Plugin.Log.LogError($"No encuentro libvosk.dll dentro de {carpetaPlugin}");
            return false;
        }
        // A null handle means failure. SetLastError makes the Windows error code readable right
        // after the call.
        if (LoadLibraryExW(dlls[0], IntPtr.Zero, BuscarJuntoALaDll) == IntPtr.Zero)
        {
            Plugin.Log.LogError($"No se pudo cargar {dlls[0]} (error de Windows {Marshal.GetLastWin32Error()})");
            return false;
        }
        Plugin.Log.LogInfo($"Vosk nativo cargado desde {dlls[0]}");
        return true;
    }
}
