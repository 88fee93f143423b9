/*
 * Shows a series page on the same Cabeza header. It is filled first from the catalogue, then on
 * Loaded from the fetched record. The fetch builds a ListaEpisodios, one button per distinct
 * season, and the episode rows of the first season. The chosen season lives in _temporada;
 * PintarEpisodios highlights its button and rebuilds its rows. AlVolver repaints the favourite
 * button and the rows, so progress and download marks are current after returning from the player.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>La ficha de una serie: su cabeza, las temporadas y los episodios de la elegida.</summary>
public sealed class PantallaFichaSerie : UserControl, IPantallaQueVuelve
{
    private readonly Serie _serie;
    private readonly Cabeza _cabeza;
    private readonly StackPanel _botones = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
    private readonly StackPanel _temporadas = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 26, 0, 12) };
    private readonly StackPanel _episodios = new();
    private ListaEpisodios? _lista;
    private string _temporada = "";

    /// <summary>
    /// Same "series:" prefix that PantallaRejilla uses when filtering Mi lista.
    /// </summary>
    private string Clave => "series:" + _serie.SeriesId;

    public PantallaFichaSerie(Serie serie)
    {
        _serie = serie;
        _cabeza = new Cabeza(serie.Poster);
        _cabeza.Poner(serie.Nombre, "", "", BannerDestacado.Linea("Serie", serie.Estreno, serie.Genero, "", serie.Nota), serie.Sinopsis, serie.Reparto, serie.Director);
        _cabeza.Columna.Children.Add(_botones);
        _cabeza.Columna.Children.Add(_temporadas);
        _cabeza.Columna.Children.Add(_episodios);
        Content = _cabeza.Raiz;
        PintarBotones();
        Loaded += async (_, _) => await Cargar();
    }

    public void AlVolver() { PintarBotones(); PintarEpisodios(); }

    private async Task Cargar()
    {
        var sesion = Sesion.Actual;
        // Once _lista is set, later Loaded events do nothing. A failed fetch leaves it null, so
        // the next Loaded tries again.
        if (sesion == null || _lista != null) return;
        var ficha = await sesion.Api.FichaSerieAsync(_serie.SeriesId);
        // On failure, the episode area shows a message and no season buttons are created.
        if (ficha == null) { _episodios.Children.Clear(); _episodios.Children.Add(Piezas.Texto("No se pudieron traer los episodios.", 16, Piezas.Gris)); return; }
        // Season count for the info line: 0 gives "", 1 gives "1 temporada", 3 gives "3
        // temporadas".
        var medios = ficha.Temporadas.Count switch { 0 => "", 1 => "1 temporada", var n => n + " temporadas" };
        _cabeza.Poner(ficha.Nombre.Length > 0 ? ficha.Nombre : _serie.Nombre, ficha.Fondo, ficha.Poster,
            BannerDestacado.Linea("Serie", ficha.Estreno, ficha.Genero, medios, ficha.Nota),
            ficha.Sinopsis.Length > 0 ? ficha.Sinopsis : _serie.Sinopsis, ficha.Reparto, ficha.Director);
        _lista = ListaEpisodios.Desde(_serie, ficha);
        var temporadas = _lista.Todos.Select(x => x.Temporada).Distinct().ToList();
        // With no episodes this stays "", and no season button or row is made.
        _temporada = temporadas.FirstOrDefault() ?? "";
        foreach (var t in temporadas)
        {
            // t is per iteration, so each button selects its own season.
            var boton = Piezas.Boton("Temporada " + t, () => { _temporada = t; PintarEpisodios(); });
            // PintarEpisodios compares the Tag to _temporada to highlight the chosen button.
            boton.Tag = t;
            _temporadas.Children.Add(boton);
        }
        PintarEpisodios();
    }

    private void PintarBotones()
    {
        var sesion = Sesion.Actual;
        _botones.Children.Clear();
        if (sesion == null) return;
        _botones.Children.Add(Piezas.Boton(sesion.EsFavorito(Clave) ? "✓ Mi lista" : "+ Mi lista", () => { sesion.AlternarFavorito(Clave); PintarBotones(); }));
    }

    private void PintarEpisodios()
    {
        var sesion = Sesion.Actual;
        if (_lista == null || sesion == null) return;
        // The chosen season gets the BotonEntrar resource brush; the others get a translucent
        // white with alpha 26.
        foreach (Button b in _temporadas.Children)
            b.Background = (string)b.Tag == _temporada ? (Brush)Application.Current.FindResource("BotonEntrar") : new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
        _episodios.Children.Clear();
        // Rows are rebuilt on each call, so progress and downloads are read afresh.
        foreach (var x in _lista.Todos.Where(x => x.Temporada == _temporada))
            _episodios.Children.Add(Fila(sesion, _lista, x));
    }

    private UIElement Fila(Sesion sesion, ListaEpisodios lista, EpisodioEnSerie x)
    {
        var fila = new Grid();
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition());
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(new Border
        {
            Width = 176, Height = 99, CornerRadius = new CornerRadius(4), ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(16, 18, 32)),
            Child = new ImagenRemota { Url = x.Episodio.Miniatura, AnchoDecodificado = 240, Stretch = Stretch.UniformToFill },
        });
        var textos = new StackPanel { Margin = new Thickness(16, 4, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(Piezas.Texto($"{x.Episodio.NumeroEpisodio}. {ListaEpisodios.Nombre(x)}", 17));
        // Progress is stored under the episode's own key from ListaEpisodios.Clave, not the series
        // key.
        var avance = sesion.Progreso(ListaEpisodios.Clave(x));
        string detalle = string.Join("  ·  ", new[]
        {
            x.Episodio.Duracion,
            avance is { Duracion: > 0 } a ? $"visto {Math.Min(100, a.Segundos * 100 / a.Duracion)}%" : "",
            Descargas.ArchivoDe(ListaEpisodios.Clave(x)).Length > 0 ? "descargado" : "",
        }.Where(s => s.Length > 0));
        textos.Children.Add(Piezas.Texto(detalle, 14, Piezas.Gris));
        fila.Children.Add(Piezas.EnFila(textos, 0, 1));
        var acciones = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // "Ver" always passes false to the player, together with the episode key.
        acciones.Children.Add(Piezas.Boton("Ver", () => Navegador.Ir(new PantallaReproductor(ListaEpisodios.Url(sesion, x), lista.Titulo(x), ListaEpisodios.Clave(x), false))));
        acciones.Children.Add(Piezas.Boton("Descargar", () =>
        {
            // Adds the download without checking whether it exists already, using the series
            // poster for every episode.
            Descargas.Agregar(ListaEpisodios.Clave(x), lista.Titulo(x), _serie.Poster, sesion.Api.UrlEpisodio(x.Episodio.Id, x.Episodio.Extension));
            Navegador.Aviso("Añadido a las descargas");
        }));
        fila.Children.Add(Piezas.EnFila(acciones, 0, 2));
        return new Border { Background = Piezas.Tarjeta, CornerRadius = new CornerRadius(5), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left, Child = fila };
    }
}
