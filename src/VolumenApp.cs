using System.Runtime.InteropServices;

namespace AllTv.App;

/// <summary>El volumen de este programa en el mezclador de Windows.</summary>
public static class VolumenApp
{
    /// <summary>Deja el volumen propio entre menor y mayor (0 a 1), para que no arranque mudo.</summary>
    public static void Arreglar(float menor, float mayor)
    {
        try
        {
            if (waveOutGetVolume(IntPtr.Zero, out uint volumen) != 0) return;
            uint Canal(uint v) => (uint)Math.Clamp(v, menor * 0xFFFF, mayor * 0xFFFF);
            uint izquierdo = Canal(volumen & 0xFFFF), derecho = Canal(volumen >> 16);
            uint nuevo = izquierdo | (derecho << 16);
            if (nuevo != volumen) waveOutSetVolume(IntPtr.Zero, nuevo);
        }
        catch { }   // sin winmm (o sin audio) no hay nada que arreglar
    }

    [DllImport("winmm.dll")] private static extern int waveOutGetVolume(IntPtr dispositivo, out uint volumen);
    [DllImport("winmm.dll")] private static extern int waveOutSetVolume(IntPtr dispositivo, uint volumen);
}
