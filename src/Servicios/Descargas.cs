/*
 * Queues films and episodes for download and fetches them one at a time. Agregar, Reintentar and
 * Reanudar put entries in Esperando and call Siguiente. When nothing is running, Siguiente marks
 * the oldest waiting entry as Descargando and starts Bajar on the thread pool, and Bajar calls
 * Siguiente again when it ends. Each change is written to descargas.json and announced through
 * Cambio. The list, _enCurso and _corte are read and changed under Cerrojo.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using AllTv.App.Nucleo;

namespace AllTv.App.Servicios;

public sealed class Descarga
{
    public string Id { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Url { get; set; } = "";
    public string Archivo { get; set; } = "";
    public EstadoDescarga Estado { get; set; }
    public long Bytes { get; set; }
    public long Total { get; set; }
    /// <summary>Por qué falló, para la fila.</summary>
    public string Error { get; set; } = "";
    public DateTime Empezada { get; set; }
    public double Progreso => Total > 0 ? Math.Clamp((double)Bytes / Total, 0, 1) : 0;
}

/// <summary>
/// Películas y episodios bajados al disco, de uno en uno; los demás esperan su turno.
/// </summary>
public static class Descargas
{
    /// <summary>
    /// There is no overall time limit, so only the cancellation token stops a long transfer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly string Ruta = Path.Combine(Almacen.Carpeta, "descargas.json");
    private static readonly object Cerrojo = new();
    private static List<Descarga> _lista = Cargar();
    private static Descarga? _enCurso;
    private static CancellationTokenSource? _corte;

    public static string Carpeta => Path.Combine(Almacen.Carpeta, "Descargas");

    /// <summary>Puede saltar en el hilo de la descarga.</summary>
    public static event Action? Cambio;

    internal static List<Descarga> Cargar()
    {
        var lista = Almacen.Leer<List<Descarga>>(Ruta) ?? [];
        // Loading resets _enCurso, so an entry saved as Descargando is no longer tied to a running
        // download; Reanudar puts such entries back in the queue.
        lock (Cerrojo) { _enCurso = null; _lista = lista; }
        return lista;
    }

    public static List<Descarga> Todas()
    {
        lock (Cerrojo) return _lista.ToList();
    }

    public static Descarga Agregar(string clave, string titulo, string poster, string url)
    {
        Descarga d;
        lock (Cerrojo)
        {
            // Una terminada cuyo archivo ya no está se baja de nuevo.
            var ya = _lista.FirstOrDefault(x => x.Clave == clave && x.Estado is not (EstadoDescarga.Fallida or EstadoDescarga.Cancelada)
                && (x.Estado != EstadoDescarga.Terminada || File.Exists(x.Archivo)));
            // An entry with the same key is reused unless it failed, was cancelled, or finished
            // with its file gone. In those cases every entry for that key is replaced by a new
            // one.
            if (ya != null) return ya;
            _lista.RemoveAll(x => x.Clave == clave);
            var extension = Path.GetExtension(new Uri(url).AbsolutePath);
            // On Windows, the title "A/B: C" with key "movie:42" and a URL ending in ".mkv" gives
            // "AB C [movie-42].mkv". The name depends only on title, key and URL, so a re-added
            // entry points at the same file and Bajar resumes from what is already on disk.
            var nombre = string.Concat(titulo.Split(Path.GetInvalidFileNameChars())).Trim();
            d = new Descarga
            {
                Id = Guid.NewGuid().ToString("N"),
                Clave = clave, Titulo = titulo, Poster = poster, Url = url,
                Archivo = Path.Combine(Carpeta, (nombre.Length > 0 ? nombre : "descarga") + " [" + clave.Replace(':', '-') + "]" + extension),
                Estado = EstadoDescarga.Esperando,
                Empezada = DateTime.Now,
            };
            _lista.Add(d);
        }
        Avisar();
        Siguiente();
        return d;
    }

    public static void Cancelar(string id)
    {
        lock (Cerrojo)
        {
            var d = _lista.FirstOrDefault(x => x.Id == id);
            if (d == null) return;
            // The running entry is only signalled here; Bajar sets it to Cancelada when the
            // cancellation arrives. Finished or failed entries are left unchanged.
            if (d == _enCurso) _corte?.Cancel();
            else if (d.Estado == EstadoDescarga.Esperando) d.Estado = EstadoDescarga.Cancelada;
        }
        Avisar();
    }

    public static void Reintentar(string id)
    {
        lock (Cerrojo)
        {
            var d = _lista.FirstOrDefault(x => x.Id == id);
            // Only failed or cancelled entries can be retried. The partial file is kept, so the
            // download continues from its length.
            if (d == null || d.Estado is not (EstadoDescarga.Fallida or EstadoDescarga.Cancelada)) return;
            d.Estado = EstadoDescarga.Esperando;
            d.Error = "";
        }
        Avisar();
        Siguiente();
    }

    public static void Quitar(string id, bool borrarArchivo)
    {
        Descarga? d;
        bool bajando;
        lock (Cerrojo)
        {
            d = _lista.FirstOrDefault(x => x.Id == id);
            if (d == null) return;
            _lista.Remove(d);
            bajando = d == _enCurso;
            if (bajando) _corte?.Cancel();
        }
        // La que está bajando tiene el archivo abierto: lo borra ella al cortarse.
        if (!bajando && (borrarArchivo || d.Estado != EstadoDescarga.Terminada))
        {
            // Unless borrarArchivo is set, a finished file is kept; the partial file of any other
            // entry that is not running is deleted.
            try { File.Delete(d.Archivo); } catch (Exception ex) { Almacen.Apuntar("quitar descarga", ex); }
        }
        Avisar();
    }

    /// <summary>Lo que quedó a medias sigue; si ya hay una bajando, no cambia nada.</summary>
    public static void Reanudar()
    {
        lock (Cerrojo)
        {
            // Entries left as Descargando but not running, such as those read back by Cargar, go
            // back to Esperando; the running entry keeps its state.
            foreach (var d in _lista.Where(x => x.Estado == EstadoDescarga.Descargando && x != _enCurso))
                d.Estado = EstadoDescarga.Esperando;
        }
        Siguiente();
    }

    public static string Tamano(long bytes)
    {
        string[] unidades = ["B", "KB", "MB", "GB", "TB"];
        double valor = bytes;
        int i = 0;
        // Example: 1536 gives "1.5 KB" and 15728640 gives "15 MB". Values under 1024 B show no
        // decimals, and TB is the largest unit.
        while (valor >= 1024 && i < unidades.Length - 1) { valor /= 1024; i++; }
        return (i == 0 ? valor.ToString("0") : valor.ToString(valor < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture)) + " " + unidades[i];
    }

    /// <summary>El archivo terminado de esa clave, o "".</summary>
    public static string ArchivoDe(string clave)
    {
        lock (Cerrojo)
        {
            var d = _lista.FirstOrDefault(x => x.Clave == clave && x.Estado == EstadoDescarga.Terminada);
            return d != null && File.Exists(d.Archivo) ? d.Archivo : "";
        }
    }

    private static void Siguiente()
    {
        Descarga? d;
        CancellationTokenSource corte;
        lock (Cerrojo)
        {
            // The check and the claim of _enCurso happen inside one lock, so concurrent calls
            // cannot start two downloads.
            if (_enCurso != null) return;
            // The oldest Empezada goes first. Reintentar leaves Empezada unchanged, so a retried
            // entry takes back its old place.
            d = _lista.Where(x => x.Estado == EstadoDescarga.Esperando).OrderBy(x => x.Empezada).FirstOrDefault();
            if (d == null) return;
            d.Estado = EstadoDescarga.Descargando;
            _enCurso = d;
            _corte = corte = new CancellationTokenSource();
        }
        Avisar();
        _ = Task.Run(() => Bajar(d, corte.Token));
    }

    private static async Task Bajar(Descarga d, CancellationToken corte)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            long hay = File.Exists(d.Archivo) ? new FileInfo(d.Archivo).Length : 0;
            using var pedido = new HttpRequestMessage(HttpMethod.Get, d.Url);
            if (hay > 0) pedido.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(hay, null);
            using var respuesta = await Http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, corte);
            // A 416 reply for a non-empty file means nothing is left past its end, so the file
            // counts as complete.
            if (respuesta.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && hay > 0)
            {
                d.Bytes = d.Total = hay;
            }
            else
            {
                respuesta.EnsureSuccessStatusCode();
                // Sin 206 el servidor manda todo desde el principio.
                if (respuesta.StatusCode != HttpStatusCode.PartialContent) hay = 0;
                d.Bytes = hay;
                // Example: with 40 MB on disk, a 206 reply whose Content-Length is 60 MB gives
                // Bytes 40 MB and Total 100 MB. Without Content-Length, Total stays 0 until the
                // end.
                d.Total = respuesta.Content.Headers.ContentLength is long largo ? hay + largo : 0;
                await using var origen = await respuesta.Content.ReadAsStreamAsync(corte);
                await using var destino = new FileStream(d.Archivo, hay > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                var bufer = new byte[81920];
                var reloj = System.Diagnostics.Stopwatch.StartNew();
                int leidos;
                while ((leidos = await origen.ReadAsync(bufer, corte)) > 0)
                {
                    await destino.WriteAsync(bufer.AsMemory(0, leidos), corte);
                    d.Bytes += leidos;
                    // Progress is saved and announced about every 300 ms or more, not after every
                    // 80 KB block.
                    if (reloj.ElapsedMilliseconds >= 300) { reloj.Restart(); Guardar(); Cambio?.Invoke(); }
                }
                if (d.Total == 0) d.Total = d.Bytes;
            }
            d.Estado = EstadoDescarga.Terminada;
        }
        catch (OperationCanceledException) when (corte.IsCancellationRequested)
        {
            // Only cancellation from this download's token lands here; any other
            // OperationCanceledException is treated as a failure below.
            d.Estado = EstadoDescarga.Cancelada;
            bool quitada;
            lock (Cerrojo) quitada = !_lista.Contains(d);
            // An entry missing from the list was removed by Quitar while it ran. Its partial file
            // is deleted here, after the file stream has been closed.
            if (quitada) { try { File.Delete(d.Archivo); } catch (Exception ex) { Almacen.Apuntar("quitar descarga", ex); } }
        }
        catch (Exception ex)
        {
            d.Estado = EstadoDescarga.Fallida;
            d.Error = ex.Message;
            Almacen.Apuntar("descarga " + d.Titulo, ex);
        }
        lock (Cerrojo) { if (_enCurso == d) _enCurso = null; }
        Avisar();
        Siguiente();
    }

    private static void Avisar()
    {
        Guardar();
        Cambio?.Invoke();
    }

    private static void Guardar()
    {
        lock (Cerrojo) Almacen.Escribir(Ruta, _lista);
    }
}
