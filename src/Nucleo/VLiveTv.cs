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
            // Protocolo is compared exactly, so only the literal "http" selects Puerto; "https",
            // "HTTP" or any other value selects PuertoHttps.
            var p = Protocolo == "http" ? Puerto : PuertoHttps;
            return string.IsNullOrEmpty(p)
                ? $"{Protocolo}://{Host}/"
                : $"{Protocolo}://{Host}:{p}/";
        }
    }

    /// <summary>
    /// UrlBase always ends in "/", so the endpoint name is appended directly with no separator.
    /// </summary>
    public string UrlApi => UrlBase + "player_api.php";

    /// <summary>
    /// A null or empty address still returns a profile holding the credentials, with Host "" and
    /// the defaults for every other field.
    /// </summary>
    public static Perfil DesdeUrl(string url, string usuario, string clave)
    {
        var p = new Perfil { Usuario = usuario, Clave = clave };
        // All spaces are removed, not only the outer ones, so "my host.tv : 80" becomes
        // "myhost.tv:80" before parsing.
        var limpia = (url ?? "").Trim().Replace(" ", "");
        if (limpia.Length == 0)
            return p;
        if (!limpia.Contains("://"))
            limpia = "http://" + limpia;
        try
        {
            var u = new Uri(limpia.TrimEnd('/'));
            p.Protocolo = u.Scheme;
            p.Host = u.Host;
            var puerto = u.IsDefaultPort ? "" : u.Port.ToString();
            // Only the port field for the parsed scheme is written; the other keeps its empty
            // default.
            if (u.Scheme == "https")
                p.PuertoHttps = puerto;
            else
                p.Puerto = puerto;
        }
        catch
        {
            // When Uri rejects the text, the scheme prefix is stripped and the remainder,
            // including any port or path, becomes Host while Protocolo stays "http".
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
    public string ConexionesActivas { get; set; } = "0";
    public string MaxConexiones { get; set; } = "0";

    public DateTime? Expira
    {
        get
        {
            // The provider may send an empty value, "0" or the text "null" for an account without
            // expiry; all three mean no date.
            if (string.IsNullOrWhiteSpace(FechaExpira) || FechaExpira == "0" || FechaExpira == "null")
                return null;
            if (!long.TryParse(FechaExpira, out var unix))
                return null;
            // FechaExpira is Unix seconds; e.g. "1700000000" is 2023-11-14 22:13:20 UTC, shown in
            // the machine's local time zone.
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        }
    }
}

public sealed class Categoria
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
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
    /// Only the exact type string "radio_streams" marks a radio entry; any other Tipo counts as a
    /// channel.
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
    public List<Temporada> Temporadas { get; } = new();
}

public sealed record EpisodioEnSerie(string Temporada, Episodio Episodio);

public sealed class ProgramaEpg
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public DateTime Inicio { get; set; }
    public DateTime Fin { get; set; }
    public bool TieneArchivo { get; set; }

    /// <summary>
    /// Fraction of the programme already aired, from 0 to 1.
    /// </summary>
    public double Progreso
    {
        get
        {
            var total = (Fin - Inicio).TotalSeconds;
            // A zero or negative length, such as unset times, yields 0 instead of dividing by
            // zero.
            if (total <= 0) return 0;
            // Before Inicio the result clamps to 0 and after Fin to 1; e.g. 30 minutes into a
            // 60-minute slot gives 0.5.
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
