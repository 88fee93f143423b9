/*
 * Talks to an Xtream Codes style panel through player_api.php and turns its loosely typed JSON
 * into plain model objects for the account, categories, live channels, movies, series and EPG.
 * Perfil holds the server address and credentials, and VLiveTv builds every request URL and stream
 * URL from it and sends each request through one shared HttpClient. The Texto and Numero helpers
 * read every field as text, so values sent as numbers, strings, booleans or nulls come out the
 * same way. CuentaAsync writes the allowed output formats back into the Perfil, and UrlCanal reads
 * them later, so whether CuentaAsync has run changes the live URL's extension. The list calls
 * throw HttpRequestException on a bad answer, while the detail and EPG calls return null or an
 * empty list.
 */
using System.Net.Http;
using System.Text.Json;

namespace AllTv.App.Nucleo;

public sealed class Perfil
{
    public string Nombre { get; set; } = "";
    public string Host { get; set; } = "";
    public string Puerto { get; set; } = "";
    public string PuertoHttps { get; set; } = "";
    public string Protocolo { get; set; } = "http";
    public string Usuario { get; set; } = "";
    public string Clave { get; set; } = "";
    public bool EsXui { get; set; } = true;
    public string TipoLogin { get; set; } = "login";
    public string Codigo { get; set; } = "";
    public List<string> FormatosPermitidos { get; set; } = new();
    public string FormaCanal { get; set; } = "";

    public string UrlBase
    {
        get
        {
            var p = Protocolo == "http" ? Puerto : PuertoHttps;
            return string.IsNullOrEmpty(p)
                ? $"{Protocolo}://{Host}/"
                : $"{Protocolo}://{Host}:{p}/";
        }
    }

    public string UrlApi => UrlBase + "player_api.php";

    /// <summary>
    /// Builds a profile from a typed address, keeping only scheme, host and port; any path in the
    /// address is dropped.
    /// </summary>
    public static Perfil DesdeUrl(string url, string usuario, string clave)
    {
        var p = new Perfil { Usuario = usuario, Clave = clave };
        // Spaces are removed anywhere in the address, and a null url is handled as empty.
        var limpia = (url ?? "").Trim().Replace(" ", "");
        // With no address, the profile keeps only the credentials, an empty Host and the default
        // "http" protocol.
        if (limpia.Length == 0)
            return p;
        // Without a scheme, Uri would not read "host:8080" as host and port, so http is assumed.
        if (!limpia.Contains("://"))
            limpia = "http://" + limpia;
        try
        {
            var u = new Uri(limpia.TrimEnd('/'));
            p.Protocolo = u.Scheme;
            p.Host = u.Host;
            var puerto = u.IsDefaultPort ? "" : u.Port.ToString();
            // The port goes into the field that UrlBase reads for that scheme.
            if (u.Scheme == "https")
                p.PuertoHttps = puerto;
            else
                p.Puerto = puerto;
        }
        catch
        {
            // When Uri cannot parse the text, the scheme prefix is stripped and the rest, with any
            // port or path, is kept whole as Host, and Protocolo stays "http".
            p.Host = limpia.Replace("http://", "").Replace("https://", "").TrimEnd('/');
        }

        return p;
    }
}

public sealed class InfoCuenta
{
    public string Usuario { get; set; } = "";
    public string Estado { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string FechaExpira { get; set; } = "";
    public bool EsPrueba { get; set; }
    /// <summary>
    /// The connection counts stay as text, defaulting to "0" when the panel leaves them out.
    /// </summary>
    public string ConexionesActivas { get; set; } = "0";
    public string MaxConexiones { get; set; } = "0";

    public DateTime? Expira
    {
        get
        {
            // Blank, "0" and "null" all mean there is no expiry date.
            if (string.IsNullOrWhiteSpace(FechaExpira) || FechaExpira == "0" || FechaExpira == "null")
                return null;
            // Text that is not a whole number also gives no date.
            if (!long.TryParse(FechaExpira, out var unix))
                return null;
            // exp_date holds Unix seconds, which are converted to the device's local time.
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        }
    }
}

public sealed class Categoria
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Orden is the category's position in the panel's answer, so the panel's own order can be
    /// kept.
    /// </summary>
    public int Orden { get; set; }
}

public sealed class Canal
{
    public string StreamId { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Logo { get; set; } = "";
    public string CategoriaId { get; set; } = "";
    public string EpgId { get; set; } = "";
    public string Numero { get; set; } = "";
    public bool TieneArchivo { get; set; }
    public int DiasArchivo { get; set; }
    public string Tipo { get; set; } = "";
    /// <summary>
    /// Only the exact stream_type "radio_streams" counts as radio.
    /// </summary>
    public bool EsRadio => Tipo == "radio_streams";
}

public sealed class Pelicula
{
    public string StreamId { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Poster { get; set; } = "";
    public string CategoriaId { get; set; } = "";
    public string Nota { get; set; } = "";
    /// <summary>
    /// "mp4" matches the fallback PeliculasAsync uses when container_extension is missing or empty.
    /// </summary>
    public string Extension { get; set; } = "mp4";
    public string Agregado { get; set; } = "";
    public string TmdbId { get; set; } = "";
}

public sealed class Serie
{
    public string SeriesId { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Poster { get; set; } = "";
    public string CategoriaId { get; set; } = "";
    public string Nota { get; set; } = "";
    public string Agregado { get; set; } = "";
    public string Sinopsis { get; set; } = "";
    public string Genero { get; set; } = "";
    public string Reparto { get; set; } = "";
    public string Director { get; set; } = "";
    public string Estreno { get; set; } = "";
}

public sealed class FichaPelicula
{
    public string Nombre { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Fondo { get; set; } = "";
    public string Sinopsis { get; set; } = "";
    public string Reparto { get; set; } = "";
    public string Director { get; set; } = "";
    public string Genero { get; set; } = "";
    public string Estreno { get; set; } = "";
    public string Duracion { get; set; } = "";
    public string Nota { get; set; } = "";
    public string Trailer { get; set; } = "";
    public string TmdbId { get; set; } = "";
    public string Extension { get; set; } = "mp4";
    public string Clasificacion { get; set; } = "";
    /// <summary>
    /// Filled from backdrop_path by FichaPeliculaAsync; Fondo is its first entry.
    /// </summary>
    public List<string> Galeria { get; } = new();
}

public sealed class Temporada
{
    public string Numero { get; set; } = "";
    public string Nombre { get; set; } = "";
    public List<Episodio> Episodios { get; } = new();
}

public sealed class Episodio
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    /// <summary>
    /// The season as text; FichaSerieAsync groups episodes into Temporada objects by this value.
    /// </summary>
    public string Temporada { get; set; } = "";
    public string NumeroEpisodio { get; set; } = "";
    public string Extension { get; set; } = "mp4";
    public string Miniatura { get; set; } = "";
    public string Sinopsis { get; set; } = "";
    public string Duracion { get; set; } = "";
    public string Nota { get; set; } = "";
}

public sealed class FichaSerie
{
    public string Nombre { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Fondo { get; set; } = "";
    public string Sinopsis { get; set; } = "";
    public string Reparto { get; set; } = "";
    public string Director { get; set; } = "";
    public string Genero { get; set; } = "";
    public string Estreno { get; set; } = "";
    public string Nota { get; set; } = "";
    public string Clasificacion { get; set; } = "";
    public string Trailer { get; set; } = "";
    public List<Temporada> Temporadas { get; } = new();
}

/// <summary>
/// Pairs an episode with the season number it belongs to.
/// </summary>
public sealed record EpisodioEnSerie(string Temporada, Episodio Episodio);

public sealed class ProgramaEpg
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public DateTime Inicio { get; set; }
    public DateTime Fin { get; set; }
    public bool TieneArchivo { get; set; }
    /// <summary>El comienzo en la hora del servidor (el texto start de la guía): el que pide el timeshift.</summary>
    public DateTime InicioServidor { get; set; }

    /// <summary>
    /// The fraction of the programme already aired, measured against local DateTime.Now and clamped
    /// to 0..1. Inicio 20:00, Fin 21:00 and now 20:15 give 900 / 3600 = 0.25; a programme with zero
    /// or negative length gives 0.
    /// </summary>
    public double Progreso
    {
        get
        {
            var total = (Fin - Inicio).TotalSeconds;
            if (total <= 0) return 0;
            return Math.Clamp((DateTime.Now - Inicio).TotalSeconds / total, 0, 1);
        }
    }
}

public sealed class DnsPanel
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class Notificacion
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Fecha { get; set; } = "";
}

public sealed class DetallesApp
{
    public string NombreApp { get; set; } = "";
    public string Email { get; set; } = "";
    public string Autor { get; set; } = "";
    public string Contacto { get; set; } = "";
    public string Web { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string DesarrolladaPor { get; set; } = "";
    public string ClaveTmdb { get; set; } = "";
    public bool Mantenimiento { get; set; }
    public bool ListaDnsActiva { get; set; }
    public bool RadioActiva { get; set; }
    public int Tema { get; set; } = 1;
    public List<DnsPanel> Portales { get; } = new();
    public List<Notificacion> Notificaciones { get; } = new();
}

/// <summary>
/// El cliente Xtream Codes del perfil: player_api.php con usuario, contraseña y acción.
/// </summary>
public sealed class VLiveTv
{
    /// <summary>
    /// One client with a 25-second timeout serves every request; a timeout throws, and Pedir and
    /// CuentaAsync turn that into null.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Held by reference: CuentaAsync replaces its FormatosPermitidos, which UrlCanal reads.
    /// </summary>
    private readonly Perfil _perfil;

    public VLiveTv(Perfil perfil) => _perfil = perfil;

    /// <summary>
    /// User and password are escaped. An empty accion leaves out the action parameter, which is the
    /// request that returns the account. extra is appended as is, so callers escape their own
    /// values and start it with '&amp;'.
    /// </summary>
    private string Url(string accion, string extra = "") =>
        $"{_perfil.UrlApi}?username={Uri.EscapeDataString(_perfil.Usuario)}&password={Uri.EscapeDataString(_perfil.Clave)}"
        + (accion.Length > 0 ? "&action=" + accion : "") + extra;

    /// <summary>
    /// Any failure (network error, timeout, non-success status, invalid JSON) comes back as null,
    /// not as an exception.
    /// </summary>
    private static async Task<JsonElement?> Pedir(string url)
    {
        try
        {
            using var respuesta = await Http.GetAsync(url);
            if (!respuesta.IsSuccessStatusCode) return null;
            var texto = await respuesta.Content.ReadAsStringAsync();
            // Clone gives an element that can still be used apart from the parsed document.
            return JsonDocument.Parse(texto).RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>null sin conexión o si la dirección no es un portal; la cuenta rechazada o caducada vuelve con su estado.</summary>
    public async Task<InfoCuenta?> CuentaAsync()
    {
        HttpResponseMessage respuesta;
        string texto;
        try
        {
            // With no action, the panel answers with user_info and server_info.
            respuesta = await Http.GetAsync(Url(""));
            texto = await respuesta.Content.ReadAsStringAsync();
        }
        catch { return null; }
        // 401/403 (o auth 0, abajo): el servidor responde, pero no deja entrar. Un 404, otro error o
        // un cuerpo que no es la cuenta: esa dirección no es un portal, como si no respondiera.
        if ((int)respuesta.StatusCode is 401 or 403) return new InfoCuenta();
        // With any other non-success status, the caller gets null, the same as no answer at all.
        if (!respuesta.IsSuccessStatusCode) return null;
        var cuenta = new InfoCuenta();
        JsonElement u;
        // A body that is not JSON or has no user_info also gives null, because the address is not
        // taken as a portal.
        try { u = JsonDocument.Parse(texto).RootElement.GetProperty("user_info"); }
        catch { return null; }
        cuenta.Usuario = Texto(u, "username");
        cuenta.Estado = Texto(u, "status");
        cuenta.Mensaje = Texto(u, "message");
        cuenta.FechaExpira = Texto(u, "exp_date");
        // is_trial may come as 1, "1" or true; Numero reads all three as 1.
        cuenta.EsPrueba = Numero(u, "is_trial") == 1;
        cuenta.ConexionesActivas = Texto(u, "active_cons", "0");
        cuenta.MaxConexiones = Texto(u, "max_connections", "0");
        // The allowed formats are replaced only when the panel sends an array, with empty entries
        // dropped; otherwise the profile keeps its earlier list.
        if (u.TryGetProperty("allowed_output_formats", out var formatos) && formatos.ValueKind == JsonValueKind.Array)
            _perfil.FormatosPermitidos = formatos.EnumerateArray().Select(f => Texto(f)).Where(f => f.Length > 0).ToList();
        return cuenta;
    }

    /// <summary>
    /// The three category kinds differ only in the action name passed to Categorias.
    /// </summary>
    public Task<List<Categoria>> CategoriasLiveAsync() => Categorias("get_live_categories");
    public Task<List<Categoria>> CategoriasPeliculasAsync() => Categorias("get_vod_categories");
    public Task<List<Categoria>> CategoriasSeriesAsync() => Categorias("get_series_categories");

    private async Task<List<Categoria>> Categorias(string accion)
    {
        var lista = await Lista(accion);
        // A failed request or a non-array answer throws; an empty array gives an empty list.
        return lista?.Select((c, i) => new Categoria { Id = Texto(c, "category_id"), Nombre = Texto(c, "category_name"), Orden = i }).ToList() ?? throw Fallo(accion);
    }

    public async Task<List<Canal>> CanalesAsync()
    {
        // Throws when the panel does not answer with an array, so callers can tell a failure from
        // an empty list.
        var lista = await Lista("get_live_streams") ?? throw Fallo("get_live_streams");
        // tv_archive counts as archived only when it reads as 1, and tv_archive_duration is cut to
        // an int, so "7" gives 7 days.
        return lista.Select(c => new Canal
        {
            StreamId = Texto(c, "stream_id"),
            Nombre = Texto(c, "name"),
            Logo = Texto(c, "stream_icon"),
            CategoriaId = Texto(c, "category_id"),
            EpgId = Texto(c, "epg_channel_id"),
            Numero = Texto(c, "num"),
            TieneArchivo = Numero(c, "tv_archive") == 1,
            DiasArchivo = (int)Numero(c, "tv_archive_duration"),
            Tipo = Texto(c, "stream_type"),
        }).ToList();
    }

    public async Task<List<Pelicula>> PeliculasAsync()
    {
        var lista = await Lista("get_vod_streams") ?? throw Fallo("get_vod_streams");
        // A missing or empty container_extension falls back to "mp4".
        return lista.Select(p => new Pelicula
        {
            StreamId = Texto(p, "stream_id"),
            Nombre = Texto(p, "name"),
            Poster = Texto(p, "stream_icon"),
            CategoriaId = Texto(p, "category_id"),
            Nota = Texto(p, "rating"),
            Extension = Texto(p, "container_extension", "mp4"),
            Agregado = Texto(p, "added"),
            TmdbId = Texto(p, "tmdb"),
        }).ToList();
    }

    public async Task<List<Serie>> SeriesAsync()
    {
        var lista = await Lista("get_series") ?? throw Fallo("get_series");
        // Series take their poster from "cover", Agregado from "last_modified" and the release
        // from "releaseDate", unlike the movie fields.
        return lista.Select(s => new Serie
        {
            SeriesId = Texto(s, "series_id"),
            Nombre = Texto(s, "name"),
            Poster = Texto(s, "cover"),
            CategoriaId = Texto(s, "category_id"),
            Nota = Texto(s, "rating"),
            Agregado = Texto(s, "last_modified"),
            Sinopsis = Texto(s, "plot"),
            Genero = Texto(s, "genre"),
            Reparto = Texto(s, "cast"),
            Director = Texto(s, "director"),
            Estreno = Texto(s, "releaseDate"),
        }).ToList();
    }

    /// <summary>
    /// Returns null when the request fails, the root is not an object or it has no "info" object.
    /// </summary>
    public async Task<FichaPelicula?> FichaPeliculaAsync(string id)
    {
        var raiz = await Pedir(Url("get_vod_info", "&vod_id=" + Uri.EscapeDataString(id)));
        if (raiz is not { ValueKind: JsonValueKind.Object } r || !r.TryGetProperty("info", out var i) || i.ValueKind != JsonValueKind.Object) return null;
        // movie_data may be missing; then datos stays an undefined element and Texto gives the
        // fallback for each field read from it.
        r.TryGetProperty("movie_data", out var datos);
        // The name comes from info and falls back to movie_data; the extension is read only from
        // movie_data, with "mp4" as the fallback.
        var ficha = new FichaPelicula
        {
            Nombre = Texto(i, "name").Length > 0 ? Texto(i, "name") : Texto(datos, "name"),
            Poster = Texto(i, "movie_image"),
            Sinopsis = Texto(i, "plot"),
            Reparto = Texto(i, "cast"),
            Director = Texto(i, "director"),
            Genero = Texto(i, "genre"),
            Estreno = Texto(i, "releasedate"),
            Duracion = Texto(i, "duration"),
            Nota = Texto(i, "rating"),
            Trailer = Texto(i, "youtube_trailer"),
            TmdbId = Texto(i, "tmdb_id"),
            Extension = Texto(datos, "container_extension", "mp4"),
            Clasificacion = Texto(i, "mpaa_rating"),
        };
        // backdrop_path may be one string or a list; Fondo is its first non-empty entry, or ""
        // when there is none.
        ficha.Galeria.AddRange(Fondos(i));
        ficha.Fondo = ficha.Galeria.FirstOrDefault() ?? "";
        return ficha;
    }

    /// <summary>
    /// Returns null under the same conditions as FichaPeliculaAsync; otherwise the series with its
    /// episodes grouped by season.
    /// </summary>
    public async Task<FichaSerie?> FichaSerieAsync(string id)
    {
        var raiz = await Pedir(Url("get_series_info", "&series_id=" + Uri.EscapeDataString(id)));
        if (raiz is not { ValueKind: JsonValueKind.Object } r || !r.TryGetProperty("info", out var i) || i.ValueKind != JsonValueKind.Object) return null;
        var ficha = new FichaSerie
        {
            Nombre = Texto(i, "name"),
            Poster = Texto(i, "cover"),
            Fondo = Fondos(i).FirstOrDefault() ?? "",
            Sinopsis = Texto(i, "plot"),
            Reparto = Texto(i, "cast"),
            Director = Texto(i, "director"),
            Genero = Texto(i, "genre"),
            Estreno = Texto(i, "releaseDate"),
            Nota = Texto(i, "rating"),
            Clasificacion = Texto(i, "mpaa_rating"),
            Trailer = Texto(i, "youtube_trailer"),
        };
        // Season number to season name, from the "seasons" list; when a number appears twice, the
        // later name wins.
        var nombres = new Dictionary<string, string>();
        if (r.TryGetProperty("seasons", out var temporadas) && temporadas.ValueKind == JsonValueKind.Array)
            foreach (var t in temporadas.EnumerateArray()) nombres[Texto(t, "season_number")] = Texto(t, "name");
        // episodes llega como objeto por temporada o, en algunos paneles, como lista de listas.
        if (r.TryGetProperty("episodes", out var episodios) && episodios.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            // In the object form, each key is the season number. The array form has no key, so the
            // season comes only from each episode's own "season" field and is "" when that field
            // is missing.
            var grupos = episodios.ValueKind == JsonValueKind.Object
                ? episodios.EnumerateObject().Select(p => (p.Name, p.Value))
                : episodios.EnumerateArray().Select(v => ("", v));
            foreach (var (numero, lista) in grupos)
            {
                // A group whose value is not a list is skipped.
                if (lista.ValueKind != JsonValueKind.Array) continue;
                foreach (var e in lista.EnumerateArray())
                {
                    // Without "info", the element stays undefined and the thumbnail, plot,
                    // duration and rating all become "".
                    e.TryGetProperty("info", out var info);
                    var episodio = new Episodio
                    {
                        Id = Texto(e, "id"),
                        Titulo = Texto(e, "title"),
                        Temporada = Texto(e, "season", numero),
                        NumeroEpisodio = Texto(e, "episode_num"),
                        Extension = Texto(e, "container_extension", "mp4"),
                        Miniatura = Texto(info, "movie_image"),
                        Sinopsis = Texto(info, "plot"),
                        Duracion = Texto(info, "duration"),
                        Nota = Texto(info, "rating"),
                    };
                    // Seasons are made in the order their first episode appears and are not
                    // sorted: episodes of season "2" and then "1" give Temporadas [2, 1].
                    var temporada = ficha.Temporadas.FirstOrDefault(x => x.Numero == episodio.Temporada);
                    if (temporada == null)
                    {
                        // The season name comes from the "seasons" list, or "" when that list does
                        // not name it.
                        temporada = new Temporada { Numero = episodio.Temporada, Nombre = nombres.GetValueOrDefault(episodio.Temporada, "") };
                        ficha.Temporadas.Add(temporada);
                    }
                    temporada.Episodios.Add(episodio);
                }
            }
        }
        return ficha;
    }

    /// <summary>Lo que emite ahora y lo que sigue.</summary>
    public Task<List<ProgramaEpg>> EpgAsync(Canal canal) =>
        Programas(Url("get_short_epg", "&stream_id=" + Uri.EscapeDataString(canal.StreamId)));

    /// <summary>La tabla completa del canal; TieneArchivo marca lo que se puede ver atrasado.</summary>
    public Task<List<ProgramaEpg>> ArchivoAsync(Canal canal) =>
        Programas(Url("get_simple_data_table", "&stream_id=" + Uri.EscapeDataString(canal.StreamId)));

    /// <summary>
    /// Unlike the list calls, any failure here gives an empty list rather than an exception.
    /// </summary>
    private static async Task<List<ProgramaEpg>> Programas(string url)
    {
        var raiz = await Pedir(url);
        if (raiz is not { ValueKind: JsonValueKind.Object } r || !r.TryGetProperty("epg_listings", out var lista) || lista.ValueKind != JsonValueKind.Array)
            return [];
        // Title and description come Base64-encoded, and the programmes are sorted by local start
        // time. InicioServidor parses "start" with no time-zone conversion and stays default when
        // it cannot be parsed.
        return lista.EnumerateArray().Select(p => new ProgramaEpg
        {
            Id = Texto(p, "id"),
            Titulo = Base64(Texto(p, "title")),
            Descripcion = Base64(Texto(p, "description")),
            Inicio = Momento(p, "start_timestamp", "start"),
            Fin = Momento(p, "stop_timestamp", "end"),
            InicioServidor = DateTime.TryParse(Texto(p, "start"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var inicio) ? inicio : default,
            TieneArchivo = Numero(p, "has_archive") == 1,
        }).OrderBy(p => p.Inicio).ToList();
    }

    public string UrlCanal(Canal canal)
    {
        // The extension is taken in this order: the profile's FormaCanal, then the first format
        // allowed by the account (set by CuentaAsync), then "ts".
        var ext = _perfil.FormaCanal.Length > 0 ? _perfil.FormaCanal : _perfil.FormatosPermitidos.FirstOrDefault() ?? "ts";
        return $"{_perfil.UrlBase}live/{_perfil.Usuario}/{_perfil.Clave}/{canal.StreamId}.{ext}";
    }

    /// <summary>
    /// The caller passes the extension, such as Pelicula.Extension or FichaPelicula.Extension.
    /// </summary>
    public string UrlPelicula(string id, string ext) => $"{_perfil.UrlBase}movie/{_perfil.Usuario}/{_perfil.Clave}/{id}.{ext}";

    public string UrlEpisodio(string id, string ext) => $"{_perfil.UrlBase}series/{_perfil.Usuario}/{_perfil.Clave}/{id}.{ext}";

    public string UrlArchivo(Canal canal, ProgramaEpg programa)
    {
        // The length in minutes is rounded up, with at least 1: a programme from 20:00 to 20:45:30
        // gives 45.5, so 46, and a zero or negative length gives 1.
        var minutos = Math.Max(1, (int)Math.Ceiling((programa.Fin - programa.Inicio).TotalMinutes));
        // Uses the start in server time, not the local Inicio, because the panel locates the
        // recording by its own clock; an unparsed start gives "0001-01-01:00-00".
        var inicio = programa.InicioServidor.ToString("yyyy-MM-dd:HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        return $"{_perfil.UrlBase}timeshift/{_perfil.Usuario}/{_perfil.Clave}/{minutos}/{inicio}/{canal.StreamId}.ts";
    }

    /// <summary>
    /// Only a JSON array root counts as a list; any other answer gives null, which callers turn
    /// into an exception with Fallo.
    /// </summary>
    private async Task<List<JsonElement>?> Lista(string accion)
    {
        var raiz = await Pedir(Url(accion));
        return raiz is { ValueKind: JsonValueKind.Array } r ? r.EnumerateArray().ToList() : null;
    }

    /// <summary>
    /// The exception the list calls throw when the panel gives no usable list.
    /// </summary>
    private static HttpRequestException Fallo(string accion) => new($"El servidor no respondió a {accion}");

    /// <summary>
    /// backdrop_path may be a string or an array; empty entries are dropped, and any other kind, or
    /// a missing field, gives no images.
    /// </summary>
    private static IEnumerable<string> Fondos(JsonElement info)
    {
        if (!info.TryGetProperty("backdrop_path", out var fondos)) return [];
        if (fondos.ValueKind == JsonValueKind.String) return Texto(fondos).Length > 0 ? [Texto(fondos)] : [];
        return fondos.ValueKind == JsonValueKind.Array ? fondos.EnumerateArray().Select(f => Texto(f)).Where(f => f.Length > 0).ToList() : [];
    }

    /// <summary>Xtream manda números como número o como texto, y nulls: todo se lee como texto.</summary>
    private static string Texto(JsonElement e, string nombre, string siNo = "")
    {
        // A non-object element (including the undefined one for a missing block), a missing field
        // or an empty value all give siNo: {"season": null} with siNo "3" gives "3".
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nombre, out var v)) return siNo;
        var texto = Texto(v);
        return texto.Length > 0 ? texto : siNo;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 4.5 gives "4.5"; true and false become "1" and "0", and
    /// null, objects and arrays become "".
    /// </summary>
    private static string Texto(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        _ => "",
    };

    /// <summary>
    /// The text is read as an invariant-culture double and then cut to a whole number: "7.9" gives
    /// 7, true gives 1, and missing or non-numeric text gives 0.
    /// </summary>
    private static long Numero(JsonElement e, string nombre) =>
        double.TryParse(Texto(e, nombre), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? (long)n : 0;

    private static DateTime Momento(JsonElement p, string marca, string texto)
    {
        // A positive Unix timestamp wins and is converted to local time.
        var segundos = Numero(p, marca);
        if (segundos > 0) return DateTimeOffset.FromUnixTimeSeconds(segundos).LocalDateTime;
        // Otherwise the text field is parsed as is, with no time-zone conversion, and
        // default(DateTime) is used when it cannot be read.
        return DateTime.TryParse(Texto(p, texto), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : default;
    }

    /// <summary>
    /// Text that is not valid Base64 is returned unchanged, so fields already in plain text still
    /// come through.
    /// </summary>
    private static string Base64(string texto)
    {
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(texto)); }
        catch { return texto; }
    }
}
