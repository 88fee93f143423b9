/*
 * Searches the current session's catalog by name, ignoring case and accents. Each keystroke
 * restarts a 450 ms timer, so Buscar runs once typing pauses, while Enter stops the timer and
 * searches at once. Buscar rebuilds the results from scratch each time. It builds up to three
 * sections (channels, movies, series) of at most 60 posters each and places the requested type
 * first.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Buscar por nombre, sin importar mayúsculas ni acentos. Con <c>todo</c> se busca en canales,
/// películas y series (el tipo pedido primero); sin él, sólo en ese tipo.
/// </summary>
public sealed class PantallaBusqueda : UserControl
{
    private const int PorSeccion = 60;

    private readonly TipoContenido _tipo;
    private readonly bool _todo;
    private readonly TextBox _caja;
    private readonly StackPanel _resultados = new();
    /// <summary>
    /// Debounce timer: each keystroke stops and restarts it, so it never ticks during steady
    /// typing, and the tick handler stops it so one pause gives one search.
    /// </summary>
    private readonly DispatcherTimer _espera = new() { Interval = TimeSpan.FromMilliseconds(450) };

    public PantallaBusqueda(TipoContenido tipo, string consulta, bool todo)
    {
        _tipo = tipo;
        _todo = todo;
        var raiz = Piezas.Pantalla("Buscar", "IcSearch", out var cabecera);
        _caja = new TextBox
        {
            Text = consulta, Width = 460, FontSize = 17, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(24, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x14, 0x16, 0x20)), Foreground = Brushes.White, CaretBrush = Brushes.White,
            BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
        };
        _caja.TextChanged += (_, _) => { _espera.Stop(); _espera.Start(); };
        _caja.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _espera.Stop(); Buscar(); e.Handled = true; } };
        _espera.Tick += (_, _) => { _espera.Stop(); Buscar(); };
        cabecera.Children.Add(_caja);
        raiz.Children.Add(Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _resultados, Margin = new Thickness(0, 18, 0, 0) }));
        Content = raiz;
        // The search runs only when the results are empty, so coming back to this screen keeps the
        // earlier results. The caret goes to the end so typing continues the query.
        Loaded += (_, _) => { if (_resultados.Children.Count == 0) Buscar(); _caja.Focus(); _caja.CaretIndex = _caja.Text.Length; };
        // Stopping on unload keeps a pending tick from searching after the screen has gone.
        Unloaded += (_, _) => _espera.Stop();
    }

    /// <summary>Minúsculas y sin acentos: "Canción" y "cancion" son lo mismo.</summary>
    private static string Plano(string texto)
    {
        var sb = new StringBuilder();
        // FormD splits each accented letter into its base letter plus a combining mark, and those
        // marks are the characters left out here.
        foreach (var c in texto.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private void Buscar()
    {
        _resultados.Children.Clear();
        var sesion = Sesion.Actual;
        string consulta = Plano(_caja.Text.Trim());
        // A missing session or a blank query returns before the "nothing matches" text, so the
        // panel stays fully empty.
        if (sesion == null || consulta.Length == 0) return;
        // Both sides go through Plano and the test is a substring match, not a prefix match:
        // "accion" matches "Película de acción".
        bool Coincide(string nombre) => Plano(nombre).Contains(consulta);

        var secciones = new List<(TipoContenido Tipo, string Titulo, List<UIElement> Carteles)>();
        if (_todo || _tipo == TipoContenido.Live)
        {
            var canales = Piezas.SinAdultos(sesion.SoloTelevision(), sesion.Catalogo.CategoriasLive, c => c.CategoriaId).ToList();
            // Each channel keeps its index in the whole filtered list, not among the matches. A
            // match at position 37 opens PantallaReproductor(canales, 37), with every channel
            // available for previous/next.
            secciones.Add((TipoContenido.Live, "Canales", canales.Select((c, i) => (c, i))
                .Where(x => Coincide(x.c.Nombre)).Take(PorSeccion)
                .Select(x => (UIElement)Piezas.Cartel(x.c.Nombre, x.c.Logo, () => Navegador.Ir(new PantallaReproductor(canales, x.i)), 120)).ToList()));
        }
        if (_todo || _tipo == TipoContenido.Peliculas)
        {
            secciones.Add((TipoContenido.Peliculas, "Películas", Piezas.SinAdultos(sesion.Catalogo.Peliculas, sesion.Catalogo.CategoriasPeliculas, p => p.CategoriaId)
                .Where(p => Coincide(p.Nombre)).Take(PorSeccion)
                .Select(p => (UIElement)Piezas.Cartel(p.Nombre, p.Poster, () => Navegador.Ir(new PantallaFichaPelicula(p)))).ToList()));
        }
        if (_todo || _tipo == TipoContenido.Series)
        {
            secciones.Add((TipoContenido.Series, "Series", Piezas.SinAdultos(sesion.Catalogo.Series, sesion.Catalogo.CategoriasSeries, s => s.CategoriaId)
                .Where(s => Coincide(s.Nombre)).Take(PorSeccion)
                .Select(s => (UIElement)Piezas.Cartel(s.Nombre, s.Poster, () => Navegador.Ir(new PantallaFichaSerie(s)))).ToList()));
        }

        // Sections with no posters are dropped. OrderBy is stable, so the requested type comes
        // first and the others keep the channels, movies, series order.
        foreach (var (_, titulo, carteles) in secciones.Where(s => s.Carteles.Count > 0).OrderBy(s => s.Tipo == _tipo ? 0 : 1))
        {
            var encabezado = Piezas.Texto(titulo, 20);
            encabezado.Margin = new Thickness(0, 8, 0, 12);
            _resultados.Children.Add(encabezado);
            var fila = new WrapPanel();
            foreach (var cartel in carteles) fila.Children.Add(cartel);
            _resultados.Children.Add(fila);
        }
        // This is reached only with a session and a non-blank query, so here an empty panel means
        // no section had a match.
        if (_resultados.Children.Count == 0)
            _resultados.Children.Add(Piezas.Texto($"Nada coincide con «{_caja.Text.Trim()}».", 20, Piezas.Gris));
    }
}
