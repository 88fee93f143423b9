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
    private Salida? _salida;
    private WriteableBitmap? _bitmap;
    private bool _silenciado;

    /// <summary>Se acabó lo que se estaba viendo (en el hilo de la ventana).</summary>
    public event Action? Termino;
    /// <summary>No se pudo abrir o se cortó (en el hilo de la ventana).</summary>
    public event Action? Fallo;

    public VideoEnBitmap()
    {
        Stretch = Stretch.Uniform;
        Unloaded += (_, _) => Parar();
    }

    public bool HayImagen { get; private set; }

    public bool Silenciado
    {
        get => _silenciado;
        set { _silenciado = value; if (_salida != null) _salida.Reproductor.Mute = value; }
    }

    public bool Pausado => _salida?.Reproductor.State == VLCState.Paused;

    /// <summary>Milisegundos vistos y duración; 0 en directo.</summary>
    public long Tiempo => _salida?.Reproductor.Time ?? 0;
    public long Largo => _salida?.Reproductor.Length ?? 0;

    public void Pausar(bool pausar)
    {
        var salida = _salida;
        salida?.Luego(() => salida.Reproductor.SetPause(pausar));
    }

    public void Ir(long milisegundos)
    {
        if (_salida != null) _salida.Reproductor.Time = Math.Max(0, milisegundos);
    }

    public void Reproducir(string url, bool silenciado, string? subtitulo)
    {
        Parar();
        var motor = RadioServicio.Motor;
        if (motor == null) { Dispatcher.BeginInvoke(() => Fallo?.Invoke()); return; }
        _silenciado = silenciado;
        var salida = new Salida(this, new MediaPlayer(motor));
        var r = salida.Reproductor;
        r.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { if (_salida == salida) Termino?.Invoke(); });
        r.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => { if (_salida == salida) Fallo?.Invoke(); });
        _salida = salida;
        var uri = System.IO.File.Exists(url) ? new Uri(System.IO.Path.GetFullPath(url)) : new Uri(url);
        salida.Luego(() =>
        {
            using var media = new Media(motor, uri);
            r.Play(media);
            r.Mute = silenciado;
            if (subtitulo != null) r.AddSlave(MediaSlaveType.Subtitle, new Uri(subtitulo).AbsoluteUri, true);
        });
    }

    public void Parar()
    {
        var salida = _salida;
        _salida = null;
        HayImagen = false;
        Source = null;
        _bitmap = null;
        if (salida == null) return;
        // Stop espera al hilo de vídeo: fuera del hilo de la ventana, y después de su Play. Cada salida suelta su búfer.
        salida.Luego(() =>
        {
            salida.Reproductor.Stop();
            salida.Reproductor.Dispose();
        });
    }

    private void Pintar(Salida salida)
    {
        lock (salida)
        {
            if (_salida != salida || salida.Bufer == IntPtr.Zero || salida.Ancho == 0) return;
            if (_bitmap == null || _bitmap.PixelWidth != salida.Ancho || _bitmap.PixelHeight != salida.Alto)
            {
                _bitmap = new WriteableBitmap(salida.Ancho, salida.Alto, 96, 96, PixelFormats.Bgr32, null);
                Source = _bitmap;
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, salida.Ancho, salida.Alto), salida.Bufer, salida.Paso * salida.Alto, salida.Paso);
            HayImagen = true;
        }
    }

    /// <summary>Un reproductor con su propio búfer: el de antes puede estar parándose mientras arranca el nuevo.</summary>
    private sealed class Salida
    {
        public readonly MediaPlayer Reproductor;
        public IntPtr Bufer;
        public int Ancho, Alto, Paso;
        private readonly VideoEnBitmap _dueno;
        private readonly MediaPlayer.LibVLCVideoFormatCb _formato;
        private readonly MediaPlayer.LibVLCVideoCleanupCb _limpiar;
        private readonly MediaPlayer.LibVLCVideoLockCb _bloquear;
        private readonly MediaPlayer.LibVLCVideoDisplayCb _mostrar;
        private bool _pintando;
        private Task _orden = Task.CompletedTask;

        public Salida(VideoEnBitmap dueno, MediaPlayer reproductor)
        {
            _dueno = dueno;
            Reproductor = reproductor;
            // Los delegados se guardan: LibVLC los llama mientras el reproductor viva.
            _formato = Formato;
            _limpiar = Limpiar;
            _bloquear = Bloquear;
            _mostrar = Mostrar;
            reproductor.SetVideoFormatCallbacks(_formato, _limpiar);
            reproductor.SetVideoCallbacks(_bloquear, null, _mostrar);
        }

        /// <summary>Lo que se le pide corre fuera del hilo de la ventana, de uno en uno y en orden.</summary>
        public void Luego(Action accion) => _orden = _orden.ContinueWith(_ => accion(), TaskScheduler.Default);

        private uint Formato(ref IntPtr opaco, IntPtr chroma, ref uint ancho, ref uint alto, ref uint pasos, ref uint lineas)
        {
            Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
            lock (this)
            {
                Ancho = (int)ancho;
                Alto = (int)alto;
                Paso = Ancho * 4;
                pasos = (uint)Paso;
                lineas = alto;
                if (Bufer != IntPtr.Zero) Marshal.FreeHGlobal(Bufer);
                Bufer = Marshal.AllocHGlobal(Paso * Alto);
            }
            return 1;
        }

        private void Limpiar(ref IntPtr opaco)
        {
            lock (this)
            {
                if (Bufer != IntPtr.Zero) Marshal.FreeHGlobal(Bufer);
                Bufer = IntPtr.Zero;
            }
        }

        private IntPtr Bloquear(IntPtr opaco, IntPtr planos)
        {
            Marshal.WriteIntPtr(planos, Bufer);
            return IntPtr.Zero;
        }

        private void Mostrar(IntPtr opaco, IntPtr imagen)
        {
            // Un cuadro a la vez: si la ventana no dio abasto con el anterior, éste se salta.
            if (_pintando) return;
            _pintando = true;
            _dueno.Dispatcher.BeginInvoke(() =>
            {
                try { _dueno.Pintar(this); }
                finally { _pintando = false; }
            });
        }
    }
}
