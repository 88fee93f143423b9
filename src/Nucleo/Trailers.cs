using System.IO;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace AllTv.App.Nucleo;

/// <summary>Los tráileres de películas y series: una dirección que se pueda reproducir.</summary>
public static class Trailers
{
    private static readonly string Ruta = Path.Combine(Almacen.Carpeta, "trailers.json");
    /// <summary>Lo que trae la ficha de cada clave ("" sin tráiler); se guarda.</summary>
    private static readonly Dictionary<string, string> Campos = Almacen.Leer<Dictionary<string, string>>(Ruta) ?? new();
    /// <summary>Lo resuelto en YouTube en esta ejecución: esas direcciones caducan.</summary>
    private static readonly Dictionary<string, string> Resueltos = new();
    private static readonly Dictionary<string, string> VideoDe = new();
    private static readonly YoutubeClient YouTube = new();

    /// <summary>"movie:ID" o "series:ID": una dirección reproducible, o null.</summary>
    public static async Task<string?> DireccionAsync(string clave)
    {
        string? campo;
        lock (Campos) Campos.TryGetValue(clave, out campo);
        if (campo == null)
        {
            var api = Sesion.Actual?.Api;
            var trozos = clave.Split(':', 2);
            if (api == null || trozos.Length != 2) return null;
            try
            {
                campo = trozos[0] == "series"
                    ? (await api.FichaSerieAsync(trozos[1]))?.Trailer
                    : (await api.FichaPeliculaAsync(trozos[1]))?.Trailer;
            }
            catch { campo = null; }
            // Sin respuesta no se recuerda nada: la próxima vez se vuelve a preguntar.
            if (campo == null) return null;
            campo = campo.Trim();
            lock (Campos) Campos[clave] = campo;
        }
        if (campo.Length == 0) return null;
        if (campo.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || campo.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return campo;
        return await DeYouTube(campo);
    }

    private static async Task<string?> DeYouTube(string id)
    {
        lock (Resueltos) if (Resueltos.TryGetValue(id, out var ya)) return ya;
        try
        {
            var video = VideoId.Parse(id);
            var manifiesto = await YouTube.Videos.Streams.GetManifestAsync(video);
            var url = manifiesto.GetMuxedStreams().GetWithHighestVideoQuality().Url;
            lock (Resueltos) { Resueltos[id] = url; VideoDe[url] = video.Value; }
            return url;
        }
        catch (Exception ex)
        {
            Almacen.Apuntar("tráiler " + id, ex);
            return null;
        }
    }

    public static void Guardar()
    {
        lock (Campos) Almacen.Escribir(Ruta, Campos);
    }

    /// <summary>Para un tráiler de YouTube, sus subtítulos (en español si hay) como .srt.</summary>
    public static async Task<string?> SubtituloAsync(string url)
    {
        string? video;
        lock (Resueltos) VideoDe.TryGetValue(url, out video);
        if (video == null) return null;
        try
        {
            var pistas = (await YouTube.Videos.ClosedCaptions.GetManifestAsync(video)).Tracks;
            var pista = pistas.FirstOrDefault(p => p.Language.Code.StartsWith("es", StringComparison.OrdinalIgnoreCase)) ?? pistas.FirstOrDefault();
            if (pista == null) return null;
            var ruta = Path.Combine(Path.GetTempPath(), "alltv-" + video + ".srt");
            if (!File.Exists(ruta)) await YouTube.Videos.ClosedCaptions.DownloadAsync(pista, ruta);
            return ruta;
        }
        catch (Exception ex)
        {
            Almacen.Apuntar("subtítulos " + video, ex);
            return null;
        }
    }
}
