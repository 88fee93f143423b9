using System.IO;
using System.Windows;
using AllTv.App.Nucleo;
using LibVLCSharp.Shared;

namespace AllTv.App;

/// <summary>
/// La radio de la app: sigue sonando al cambiar de pantalla. También guarda el LibVLC único del
/// programa, que usa el vídeo.
/// </summary>
public static class RadioServicio
{
    private static readonly Lazy<LibVLC?> _motor = new(CrearMotor);
    private static MediaPlayer? _reproductor;
    /// <summary>Vive mientras suena: de ella llega el título de la canción.</summary>
    private static Media? _media;
    private static List<EmisoraRadio> _lista = [];
    private static int _indice;
    private static Task _orden = Task.CompletedTask;

    public static EmisoraRadio? Emisora { get; private set; }
    public static bool Sonando { get; private set; }
    public static bool HayAlgo => Emisora != null;
    public static string Estado { get; private set; } = "";
    public static string Cancion { get; private set; } = "";

    /// <summary>En el hilo de la ventana.</summary>
    public static event Action? Cambio;

    /// <summary>El LibVLC de todo el programa; null si no hay VLC 3 instalado.</summary>
    internal static LibVLC? Motor => _motor.Value;

    private static LibVLC? CrearMotor()
    {
        try
        {
            // Los archivos nativos salen del VLC 3 (64 bits) instalado.
            var vlc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VideoLAN", "VLC");
            if (Directory.Exists(vlc)) Core.Initialize(vlc); else Core.Initialize();
            // DirectSound: con la salida de siempre (mmdevice) todos los reproductores comparten volumen y silencio.
            return new LibVLC("--no-video-title-show", "--network-caching=1500", "--aout=directsound");
        }
        catch (Exception ex)
        {
            Almacen.Apuntar("LibVLC", ex);
            return null;
        }
    }

    /// <summary>LibVLC y su reproductor, hechos en segundo plano antes de que hagan falta.</summary>
    public static void Precalentar() => Task.Run(() => Reproductor());

    private static MediaPlayer? Reproductor()
    {
        if (_reproductor != null || Motor == null) return _reproductor;
        lock (_motor)
        {
            if (_reproductor != null) return _reproductor;
            var r = new MediaPlayer(Motor);
            r.Opening += (_, _) => Poner(estado: "Conectando…");
            r.Buffering += (_, e) => { if (e.Cache < 100) Poner(estado: $"Conectando… {e.Cache:0}%"); };
            r.Playing += (_, _) => Poner(sonando: true, estado: "En directo");
            r.Paused += (_, _) => Poner(sonando: false, estado: "En pausa");
            r.EncounteredError += (_, _) => Poner(sonando: false, estado: "No se pudo conectar con la emisora");
            r.EndReached += (_, _) => Poner(sonando: false, estado: "La emisora dejó de emitir");
            _reproductor = r;
            return r;
        }
    }

    private static void Poner(bool? sonando = null, string? estado = null, string? cancion = null)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (sonando != null) Sonando = sonando.Value;
            if (estado != null) Estado = estado;
            if (cancion != null) Cancion = cancion;
            Cambio?.Invoke();
        });
    }

    public static void Reproducir(List<EmisoraRadio> lista, int indice)
    {
        if (lista.Count == 0) return;
        _lista = lista;
        _indice = Math.Clamp(indice, 0, lista.Count - 1);
        Emisora = lista[_indice];
        Cancion = "";
        var r = Reproductor();
        if (r == null)
        {
            Poner(sonando: false, estado: "Para escuchar la radio hace falta VLC 3 instalado");
            return;
        }
        var media = new Media(Motor!, new Uri(Emisora.Url));
        media.MetaChanged += (_, e) =>
        {
            if (e.MetadataType == MetadataType.NowPlaying) Poner(cancion: media.Meta(MetadataType.NowPlaying) ?? "");
        };
        var anterior = _media;
        _media = media;
        Luego(() => { r.Play(media); anterior?.Dispose(); });
        Poner(estado: "Conectando…");
    }

    public static void Alternar()
    {
        var r = _reproductor;
        if (r == null || Emisora == null) return;
        if (Sonando) Luego(() => r.SetPause(true));
        else if (r.State == VLCState.Paused) Luego(() => r.SetPause(false));
        else Reproducir(_lista, _indice);
    }

    /// <summary>Un vídeo calla la emisora elegida, aunque aún esté conectando: true si la calló.</summary>
    public static bool Pausar()
    {
        var r = _reproductor;
        if (r == null || Emisora == null || r.State is VLCState.Paused or VLCState.Ended or VLCState.Error) return false;
        Luego(() => { r.Stop(); Poner(sonando: false, estado: "En pausa"); });
        return true;
    }

    /// <summary>La anterior o la siguiente, dando la vuelta a la lista.</summary>
    public static void Saltar(int paso)
    {
        if (_lista.Count == 0) return;
        Reproducir(_lista, ((_indice + paso) % _lista.Count + _lista.Count) % _lista.Count);
    }

    /// <summary>Play, pausa y parada, de uno en uno y en el orden pedido, fuera del hilo de la ventana.</summary>
    private static void Luego(Action accion) => _orden = _orden.ContinueWith(_ => accion(), TaskScheduler.Default);

    /// <summary>Para y olvida la emisora: la barra se esconde.</summary>
    public static void Detener()
    {
        var r = _reproductor;
        if (r != null) Luego(() => r.Stop());
        Emisora = null;
        Sonando = false;
        Estado = "";
        Cancion = "";
        Cambio?.Invoke();
    }
}
