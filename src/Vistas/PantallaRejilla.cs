/*
 * Shows movies or series by category. The left column lists "Todas" (empty id), "Mi lista" (a
 * pseudo id) and the visible provider categories. Mostrar filters the non-adult catalogue into
 * _titulos as name, poster and open action, then clears the grid. Mas appends up to 60 posters per
 * call: once when a category is shown, and again whenever scrolling nears the end. AlVolver
 * re-filters only for Mi lista, since favourites may have changed on a detail page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Películas o series: las categorías a la izquierda (todas, Mi lista y las del proveedor) y los
/// carteles de la elegida. Los carteles se van poniendo de a tandas según se baja.
/// </summary>
public sealed class PantallaRejilla : UserControl, IPantallaQueVuelve
{
    /// <summary>
    /// Pseudo category id for Mi lista; Mostrar checks for it before any id comparison.
    /// </summary>
    private const string MiLista = "\u0001milista";
    private const int Tanda = 60;

    private readonly TipoContenido _tipo;
    private readonly StackPanel _categorias = new();
    private readonly WrapPanel _carteles = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _vacio = Piezas.Texto("No hay nada aquí", 22, Piezas.Gris);
    private List<(string Nombre, string Poster, Action Abrir)> _titulos = [];
    /// <summary>
    /// Current category id; "" means all.
    /// </summary>
    private string _categoria;

    public PantallaRejilla(TipoContenido tipo, string categoriaId)
    {
        _tipo = tipo;
        _categoria = categoriaId;
        var raiz = Piezas.Pantalla(tipo == TipoContenido.Series ? "Series" : "Películas", tipo == TipoContenido.Series ? "IcSeries" : "IcMovie", out _);
        var cuerpo = Piezas.EnFila(new Grid { Margin = new Thickness(0, 18, 0, 0) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition());
        cuerpo.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _categorias });
        _scroll = Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _carteles, Margin = new Thickness(24, 0, 0, 0) }, 0, 1);
        // Loads more when the viewport's bottom is within 700 px of the end, e.g. offset 2000 +
        // viewport 800 = 2800 > 3400 − 700. Added posters change the extent, which can trigger
        // further batches until the condition fails or the titles run out.
        _scroll.ScrollChanged += (_, e) => { if (e.VerticalOffset + e.ViewportHeight > e.ExtentHeight - 700) Mas(); };
        cuerpo.Children.Add(_scroll);
        _vacio.HorizontalAlignment = HorizontalAlignment.Center;
        _vacio.VerticalAlignment = VerticalAlignment.Center;
        // Shares the scroll's cell, so the empty message overlays the grid area.
        cuerpo.Children.Add(Piezas.EnFila(_vacio, 0, 1));
        raiz.Children.Add(cuerpo);
        Content = raiz;
        // Builds only the first time; later Loaded events keep the current category and scroll
        // position.
        Loaded += (_, _) => { if (_categorias.Children.Count > 0) return; PintarCategorias(); Mostrar(_categoria); };
    }

    public void AlVolver() { if (_categoria == MiLista) Mostrar(MiLista); }

    private void PintarCategorias()
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        var lista = _tipo == TipoContenido.Series ? sesion.Catalogo.CategoriasSeries : sesion.Catalogo.CategoriasPeliculas;
        _categorias.Children.Clear();
        _categorias.Children.Add(Categoria("", "Todas"));
        _categorias.Children.Add(Categoria(MiLista, "Mi lista"));
        foreach (var c in Piezas.Visibles(lista)) _categorias.Children.Add(Categoria(c.Id, c.Nombre));
    }

    private Border Categoria(string id, string nombre)
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        fila.Children.Add(new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = CategoriaVisual.ColorDe(nombre),
            Child = new TextBlock { Text = CategoriaVisual.InicialDe(nombre), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        fila.Children.Add(new TextBlock { Text = nombre, FontSize = 16, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 });
        // Tag holds the id that Mostrar compares to highlight the current row.
        var boton = new Border { Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand, Tag = id, Child = fila, Background = Brushes.Transparent };
        boton.MouseLeftButtonUp += (_, _) => Mostrar(id);
        return boton;
    }

    private void Mostrar(string categoria)
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        _categoria = categoria;
        foreach (Border b in _categorias.Children)
            b.Background = (string)b.Tag == categoria ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) : Brushes.Transparent;

        // Mi lista keeps favourites by key, "" keeps everything, and any other id needs an exact
        // match.
        bool Entra(string clave, string categoriaId) => categoria == MiLista ? sesion.EsFavorito(clave) : categoria.Length == 0 || categoriaId == categoria;
        if (_tipo == TipoContenido.Series)
        {
            // The keys use the same "series:" and "movie:" prefixes as the detail pages.
            _titulos = Piezas.SinAdultos(sesion.Catalogo.Series, sesion.Catalogo.CategoriasSeries, s => s.CategoriaId).Where(s => Entra("series:" + s.SeriesId, s.CategoriaId))
                .Select(s => (s.Nombre, s.Poster, (Action)(() => Navegador.Ir(new PantallaFichaSerie(s))))).ToList();
        }
        else
        {
            _titulos = Piezas.SinAdultos(sesion.Catalogo.Peliculas, sesion.Catalogo.CategoriasPeliculas, p => p.CategoriaId).Where(p => Entra("movie:" + p.StreamId, p.CategoriaId))
                .Select(p => (p.Nombre, p.Poster, (Action)(() => Navegador.Ir(new PantallaFichaPelicula(p))))).ToList();
        }
        // Clears and scrolls to the top before the first batch, since Mas skips as many titles as
        // there are posters already shown.
        _carteles.Children.Clear();
        _scroll.ScrollToTop();
        _vacio.Visibility = _titulos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Mas();
    }

    /// <summary>La siguiente tanda de carteles, si quedan.</summary>
    private void Mas()
    {
        // Skips the posters already shown, e.g. with 130 titles the calls add 60, 60, then 10, and
        // later calls add nothing.
        foreach (var (nombre, poster, abrir) in _titulos.Skip(_carteles.Children.Count).Take(Tanda))
            _carteles.Children.Add(Piezas.Cartel(nombre, poster, abrir));
    }
}
