using AllTv.App.Servicios;

namespace AllTv.App.Nucleo;

/// <summary>Episodios de una serie agrupados y ordenados por temporada.</summary>
public sealed class ListaEpisodios
{
    public string SeriesId { get; init; } = "";
    public string Serie { get; init; } = "";
    public List<EpisodioEnSerie> Todos { get; init; } = [];

    public static ListaEpisodios Desde(Serie serie, FichaSerie ficha)
    {
        // Seasons and episodes are sorted by their numeric value, so "10" follows "9"; a number
        // that does not parse sorts last through int.MaxValue.
        var todos = ficha.Temporadas.OrderBy(t => Num(t.Numero))
            .SelectMany(t => t.Episodios.OrderBy(e => Num(e.NumeroEpisodio))
                .Select(e => new EpisodioEnSerie(t.Numero, e))).ToList();
        return new ListaEpisodios { SeriesId = serie.SeriesId, Serie = serie.Nombre, Todos = todos };
    }

    /// <summary>
    /// Returns -1 when no episode has this id.
    /// </summary>
    public int IndiceDe(string idEpisodio) => Todos.FindIndex(x => x.Episodio.Id == idEpisodio);

    /// <summary>Nombre visible de un episodio, sin el código SxxEyy del título original.</summary>
    public static string Nombre(EpisodioEnSerie x)
    {
        string titulo = x.Episodio.Titulo.Trim();
        // Only the text after an SxxEyy code and an optional separator is kept, so "S01E02 -
        // Pilot" shows as "Pilot"; a title with no code is returned as it stands.
        var codigo = System.Text.RegularExpressions.Regex.Match(titulo, @"S\d+\s*E\d+\s*[-–:·]?\s*(.*)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return codigo.Success ? codigo.Groups[1].Value.Trim() : titulo;
    }

    /// <summary>Identificador interno de un episodio (se usa en descargas).</summary>
    public static string Clave(EpisodioEnSerie x) => "episode:" + x.Episodio.Id;

    /// <summary>
    /// Season and episode are padded to two digits, so season "1" and episode "5" give "S01E05".
    /// </summary>
    public string Titulo(EpisodioEnSerie x) => $"{Serie} - S{x.Temporada.PadLeft(2, '0')}E{x.Episodio.NumeroEpisodio.PadLeft(2, '0')}";

    /// <summary>Adónde apunta un episodio: descargado (sin red) o streaming normal.</summary>
    public static string Url(Sesion sesion, EpisodioEnSerie x)
    {
        // A non-empty local path means a downloaded copy exists, which plays instead of the
        // stream.
        string local = AllTv.App.Servicios.Descargas.ArchivoDe(Clave(x));
        return local.Length > 0 ? local : sesion.Api.UrlEpisodio(x.Episodio.Id, x.Episodio.Extension);
    }

    /// <summary>
    /// Non-numeric text maps to int.MaxValue so it never sorts ahead of a real number.
    /// </summary>
    static int Num(string texto) => int.TryParse(texto, out int n) ? n : int.MaxValue;
}
