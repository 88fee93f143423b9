/*
 * Shows a movie's detail page. The constructor fills a shared header (Cabeza) with what the
 * catalogue entry already carries. On Loaded it fetches the full record from the session's API
 * once, then repaints the header and the buttons with it. PintarBotones rebuilds the action
 * buttons from scratch when the record arrives, when the favourite is toggled and when the screen
 * is returned to, so they reflect the session's saved progress, favourites and downloads at that
 * moment. Cabeza builds the backdrop, gradient, poster and text column once, and callers replace
 * their contents through Poner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>La ficha de una película: fondo, cartel, datos y lo que se puede hacer con ella.</summary>
public sealed class PantallaFichaPelicula : UserControl, IPantallaQueVuelve
{
    private readonly Pelicula _pelicula;
    private readonly Cabeza _cabeza;
    private readonly StackPanel _botones = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
    private FichaPelicula? _ficha;

    /// <summary>
    /// Key for this movie's progress, favourite and download, e.g. StreamId 42 gives "movie:42".
    /// The same key is handed to the player in Reproducir.
    /// </summary>
    private string Clave => "movie:" + _pelicula.StreamId;

    public PantallaFichaPelicula(Pelicula pelicula)
    {
        _pelicula = pelicula;
        _cabeza = new Cabeza(pelicula.Poster);
        // Poner ignores empty backdrop and poster strings, so the poster given to the Cabeza
        // constructor stays until the fetched record brings its own.
        _cabeza.Poner(pelicula.Nombre, "", "", BannerDestacado.Linea("Película", "", "", "", pelicula.Nota), "");
        // The buttons go inside the header's text column, below the people line, so they scroll
        // with the rest of the body.
        _cabeza.Columna.Children.Add(_botones);
        Content = _cabeza.Raiz;
        PintarBotones();
        // Loaded may fire again when the control re-enters the tree, so Cargar guards against
        // repeating the fetch.
        Loaded += async (_, _) => await Cargar();
    }

    public void AlVolver() => PintarBotones();

    private async Task Cargar()
    {
        var sesion = Sesion.Actual;
        // Once a record has been fetched, later calls do nothing. A null result leaves _ficha
        // null, so the next Loaded tries again.
        if (sesion == null || _ficha != null) return;
        _ficha = await sesion.Api.FichaPeliculaAsync(_pelicula.StreamId);
        if (_ficha == null) return;   // se queda con lo que trae el catálogo
        // An empty name from the server falls back to the catalogue name. Empty backdrop or poster
        // keep the current images.
        _cabeza.Poner(_ficha.Nombre.Length > 0 ? _ficha.Nombre : _pelicula.Nombre, _ficha.Fondo, _ficha.Poster,
            BannerDestacado.Linea("Película", _ficha.Estreno, _ficha.Genero, _ficha.Duracion, _ficha.Nota), _ficha.Sinopsis,
            _ficha.Reparto, _ficha.Director);
        // Repainted because the gallery button and the extension used for downloads depend on
        // _ficha.
        PintarBotones();
    }

    private void PintarBotones()
    {
        var sesion = Sesion.Actual;
        _botones.Children.Clear();
        if (sesion == null) return;
        var avance = sesion.Progreso(Clave);
        // Counts as started only with saved seconds above zero and more than 30 seconds left. With
        // Duracion 5400, 5369 is started and 5370 is not. With no known duration the check fails,
        // so the movie counts as not started.
        bool empezada = avance is { Segundos: > 0 } a && a.Segundos < a.Duracion - 30;
        _botones.Children.Add(Piezas.Boton(empezada ? "CONTINUAR" : "REPRODUCIR", () => Reproducir(false), principal: true));
        if (empezada) _botones.Children.Add(Piezas.Boton("Desde el principio", () => Reproducir(true)));
        // The toggle repaints at once so the label flips between the two texts.
        _botones.Children.Add(Piezas.Boton(sesion.EsFavorito(Clave) ? "✓ Mi lista" : "+ Mi lista", () => { sesion.AlternarFavorito(Clave); PintarBotones(); }));
        // Read when the buttons are painted and captured by the click handler below.
        bool bajada = Descargas.ArchivoDe(Clave).Length > 0;
        _botones.Children.Add(Piezas.Boton(bajada ? "Descargada" : "Descargar", () =>
        {
            // Clicking "Descargada" does nothing.
            if (bajada) return;
            // The download uses the stream URL with the chosen extension, plus the catalogue name
            // and poster.
            Descargas.Agregar(Clave, _pelicula.Nombre, _pelicula.Poster, sesion.Api.UrlPelicula(_pelicula.StreamId, Extension));
            Navegador.Aviso("Añadida a las descargas");
        }));
        // Needs a fetched record with at least one image; with _ficha null the comparison is
        // false.
        if (_ficha?.Galeria.Count > 0)
            _botones.Children.Add(Piezas.Boton($"Galería ({_ficha.Galeria.Count})", () => Navegador.Ir(new PantallaGaleria(_ficha.Galeria, _pelicula.Nombre))));
    }

    /// <summary>
    /// Uses the fetched record's extension if non-empty, else the catalogue's, else "mp4".
    /// </summary>
    private string Extension => (_ficha?.Extension.Length > 0 ? _ficha.Extension : _pelicula.Extension) is { Length: > 0 } e ? e : "mp4";

    private void Reproducir(bool desdeElPrincipio)
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        // Lo bajado se ve sin red.
        string local = Descargas.ArchivoDe(Clave);
        // The local file path if one exists, otherwise the stream URL.
        string url = local.Length > 0 ? local : sesion.Api.UrlPelicula(_pelicula.StreamId, Extension);
        Navegador.Ir(new PantallaReproductor(url, _pelicula.Nombre, Clave, desdeElPrincipio));
    }
}

/// <summary>La parte de arriba de una ficha, de película o de serie.</summary>
internal sealed class Cabeza
{
    /// <summary>
    /// Raiz becomes each screen's Content. Its children overlap in the order added: backdrop,
    /// gradient, then content on top.
    /// </summary>
    public readonly Grid Raiz = new() { Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0C, 0x10)) };
    public readonly StackPanel Columna = new() { Margin = new Thickness(32, 0, 0, 0) };
    /// <summary>
    /// The backdrop is top-aligned, so UniformToFill crops from the bottom.
    /// </summary>
    private readonly ImagenRemota _fondo = new() { Stretch = Stretch.UniformToFill, AnchoDecodificado = 1920, VerticalAlignment = VerticalAlignment.Top };
    private readonly ImagenRemota _poster = new() { Stretch = Stretch.UniformToFill, AnchoDecodificado = 400 };
    private readonly TextBlock _titulo = Piezas.Texto("", 34);
    private readonly TextBlock _linea = Piezas.Texto("", 15, Piezas.Tenue);
    private readonly TextBlock _sinopsis = Piezas.Texto("", 16, Piezas.Tenue);
    private readonly TextBlock _gente = Piezas.Texto("", 14, Piezas.Gris);

    public Cabeza(string poster)
    {
        _poster.Url = poster;
        _titulo.FontWeight = FontWeights.Bold;
        // Both text blocks share one Thickness through the chained assignment.
        _linea.Margin = _gente.Margin = new Thickness(0, 10, 0, 0);
        _sinopsis.Margin = new Thickness(0, 16, 0, 0);
        _sinopsis.MaxWidth = 760;
        _sinopsis.HorizontalAlignment = HorizontalAlignment.Left;
        Raiz.Children.Add(_fondo);
        // A gradient with angle 0 runs left to right, from alpha 0xF0 to 0x90, darkening the
        // backdrop more on the side where poster and text sit.
        Raiz.Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush(Color.FromArgb(0xF0, 0x0B, 0x0C, 0x10), Color.FromArgb(0x90, 0x0B, 0x0C, 0x10), 0),
        });
        // The title and icon are empty; the out value is discarded.
        var contenido = Piezas.Pantalla("", "", out _);
        contenido.Margin = new Thickness(22, 16, 22, 0);
        var cuerpo = new Grid { Margin = new Thickness(20, 18, 0, 0) };
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition());
        // The poster sits in a fixed 240×360 frame clipped to rounded corners, with a dark
        // background while the image is missing.
        cuerpo.Children.Add(new Border { Width = 240, Height = 360, CornerRadius = new CornerRadius(6), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Color.FromRgb(16, 18, 32)), Child = _poster });
        Columna.Children.Add(_titulo);
        Columna.Children.Add(_linea);
        Columna.Children.Add(_sinopsis);
        Columna.Children.Add(_gente);
        cuerpo.Children.Add(Piezas.EnFila(Columna, 0, 1));
        // Only the body scrolls; the backdrop and gradient stay put.
        contenido.Children.Add(Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cuerpo }));
        Raiz.Children.Add(contenido);
    }

    /// <summary>
    /// Title, info line, synopsis and people always overwrite. Backdrop and poster change only when
    /// a non-empty URL comes in.
    /// </summary>
    public void Poner(string titulo, string fondo, string poster, string linea, string sinopsis, string reparto = "", string director = "")
    {
        _titulo.Text = titulo;
        if (fondo.Length > 0) _fondo.Url = fondo;
        if (poster.Length > 0) _poster.Url = poster;
        _linea.Text = linea;
        _sinopsis.Text = sinopsis;
        // Produces "Reparto: …" and "Dirección: …" on separate lines, dropping whichever is empty;
        // with both empty the text is "".
        _gente.Text = string.Join("\n", new[] { reparto.Length > 0 ? "Reparto: " + reparto : "", director.Length > 0 ? "Dirección: " + director : "" }.Where(x => x.Length > 0));
    }
}
