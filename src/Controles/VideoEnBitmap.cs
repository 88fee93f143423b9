using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace AllTv.App.Controles;

/// <summary>
/// Vídeo de LibVLC pintado en un WriteableBitmap: así se pueden poner textos y botones encima.
/// </summary>
public sealed class VideoEnBitmap : Image
{
    private MediaPlayer? _reproductor;
    private readonly MediaPlayer.LibVLCVideoFormatCb _formato;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _limpiar;
    private readonly MediaPlayer.LibVLCVideoLockCb _bloquear;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _mostrar;
    private readonly object _cerrojo = new();
    private IntPtr _bufer;
    private int _ancho, _alto, _paso;
    private bool _pintando;
    private WriteableBitmap? _bitmap;
    private bool _silenciado;

    /// <summary>Se acabó lo que se estaba viendo (en el hilo de la ventana).</summary>
    public event Action? Termino;
    /// <summary>No se pudo abrir o se cortó (en el hilo de la ventana).</summary>
    public event Action? Fallo;

    public VideoEnBitmap()
    {
        Stretch = Stretch.Uniform;
        _formato = Formato;
        _limpiar = Limpiar;
        _bloquear = Bloquear;
        _mostrar = Mostrar;
        Unloaded += (_, _) => Parar();
    }

    public bool HayImagen { get; private set; }

    public bool Silenciado
    {
        get => _silenciado;
        set { _silenciado = value; if (_reproductor != null) _reproductor.Mute = value; }
    }

    public bool Pausado => _reproductor?.State == VLCState.Paused;

    /// <summary>Milisegundos vistos y duración; 0 en directo.</summary>
    public long Tiempo => _reproductor?.Time ?? 0;
    public long Largo => _reproductor?.Length ?? 0;

    public void Pausar(bool pausar)
    {
        var r = _reproductor;
        if (r != null) Task.Run(() => r.SetPause(pausar));
    }

    public void Ir(long milisegundos)
    {
        if (_reproductor != null) _reproductor.Time = Math.Max(0, milisegundos);
    }

    public void Reproducir(string url, bool silenciado, string? subtitulo)
    {
        Parar();
        var motor = RadioServicio.Motor;
        if (motor == null) { Dispatcher.BeginInvoke(() => Fallo?.Invoke()); return; }
        _silenciado = silenciado;
        var r = new MediaPlayer(motor);
        r.SetVideoFormatCallbacks(_formato, _limpiar);
        r.SetVideoCallbacks(_bloquear, null, _mostrar);
        r.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { if (_reproductor == r) Termino?.Invoke(); });
        r.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => { if (_reproductor == r) Fallo?.Invoke(); });
        _reproductor = r;
        var uri = System.IO.File.Exists(url) ? new Uri(System.IO.Path.GetFullPath(url)) : new Uri(url);
        Task.Run(() =>
        {
            using var media = new Media(motor, uri);
            r.Play(media);
            r.Mute = silenciado;
            if (subtitulo != null) r.AddSlave(MediaSlaveType.Subtitle, new Uri(subtitulo).AbsoluteUri, true);
        });
    }

    public void Parar()
    {
        var r = _reproductor;
        _reproductor = null;
        HayImagen = false;
        Source = null;
        _bitmap = null;
        if (r == null) return;
        // Stop espera al hilo de vídeo: fuera del hilo de la ventana, y el búfer se suelta después.
        Task.Run(() =>
        {
            r.Stop();
            r.Dispose();
        });
    }

    private uint Formato(ref IntPtr opaco, IntPtr chroma, ref uint ancho, ref uint alto, ref uint pasos, ref uint lineas)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        lock (_cerrojo)
        {
            _ancho = (int)ancho;
            _alto = (int)alto;
            _paso = _ancho * 4;
            pasos = (uint)_paso;
            lineas = alto;
            if (_bufer != IntPtr.Zero) Marshal.FreeHGlobal(_bufer);
            _bufer = Marshal.AllocHGlobal(_paso * _alto);
        }
        return 1;
    }

    private void Limpiar(ref IntPtr opaco)
    {
        lock (_cerrojo)
        {
            if (_bufer != IntPtr.Zero) Marshal.FreeHGlobal(_bufer);
            _bufer = IntPtr.Zero;
        }
    }

    private IntPtr Bloquear(IntPtr opaco, IntPtr planos)
    {
        Marshal.WriteIntPtr(planos, _bufer);
        return IntPtr.Zero;
    }

    private void Mostrar(IntPtr opaco, IntPtr imagen)
    {
        // Un cuadro a la vez: si la ventana no dio abasto con el anterior, éste se salta.
        if (_pintando) return;
        _pintando = true;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                lock (_cerrojo)
                {
                    if (_reproductor == null || _bufer == IntPtr.Zero || _ancho == 0) return;
                    if (_bitmap == null || _bitmap.PixelWidth != _ancho || _bitmap.PixelHeight != _alto)
                    {
                        _bitmap = new WriteableBitmap(_ancho, _alto, 96, 96, PixelFormats.Bgr32, null);
                        Source = _bitmap;
                    }
                    _bitmap.WritePixels(new Int32Rect(0, 0, _ancho, _alto), _bufer, _paso * _alto, _paso);
                    HayImagen = true;
                }
            }
            finally { _pintando = false; }
        });
    }
}
