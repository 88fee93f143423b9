/*
 * Three-column live guide: categories, the channels of the chosen category, and the chosen
 * channel's schedule. PintarCategorias builds the categories once and selects "all". Elegir
 * filters channels into _lista and shows the first batch, and scrolling near the bottom calls Mas
 * for 50 more. Each channel row fetches what is on now in the background. A click loads that
 * channel's schedule, a double click opens the player over _lista, and programs not yet started
 * get a reminder toggle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// La guía: categorías, los canales de la elegida con lo que emiten ahora, y la programación del
/// canal elegido, donde lo que aún no empieza se puede recordar.
/// </summary>
public sealed class PantallaEpg : UserControl
{
    private const int Tanda = 50;

    private readonly StackPanel _categorias = new();
    private readonly StackPanel _canales = new();
    private readonly StackPanel _programas = new();
    private readonly ScrollViewer _scrollCanales;
    /// <summary>
    /// Channels of the current category in order; Mas appends by position, so row i of _canales is
    /// _lista[i].
    /// </summary>
    private List<Canal> _lista = [];
    private Canal? _elegido;

    public PantallaEpg()
    {
        var raiz = Piezas.Pantalla("En vivo", "IcLiveTv", out _);
        var cuerpo = Piezas.EnFila(new Grid { Margin = new Thickness(0, 18, 0, 0) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cuerpo.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _categorias });
        _scrollCanales = Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _canales, Margin = new Thickness(16, 0, 16, 0) }, 0, 1);
        // Calls Mas when fewer than 400 pixels remain below the view: offset 1050 plus viewport
        // 600 is 1650, which exceeds an extent of 2000 minus 400, so a batch is added. Once _lista
        // is exhausted Mas adds nothing.
        _scrollCanales.ScrollChanged += (_, e) => { if (e.VerticalOffset + e.ViewportHeight > e.ExtentHeight - 400) Mas(); };
        cuerpo.Children.Add(_scrollCanales);
        cuerpo.Children.Add(Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _programas }, 0, 2));
        raiz.Children.Add(cuerpo);
        Content = raiz;
        Loaded += (_, _) => { if (_categorias.Children.Count == 0) PintarCategorias(); };
    }

    private void PintarCategorias()
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        // An empty Id stands for all channels; Elegir treats an empty category as no filter.
        var categorias = new List<(string Id, string Nombre)> { ("", "Todos los canales") };
        categorias.AddRange(Piezas.Visibles(sesion.Catalogo.CategoriasLive).Select(c => (c.Id, c.Nombre)));
        foreach (var (id, nombre) in categorias)
        {
            var fila = Piezas.Texto(nombre, 16);
            fila.Padding = new Thickness(10, 8, 10, 8);
            fila.Cursor = Cursors.Hand;
            fila.Tag = id;
            fila.MouseLeftButtonUp += (_, _) => Elegir(id);
            _categorias.Children.Add(fila);
        }
        Elegir("");
    }

    private void Elegir(string categoria)
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        // Each child is a TextBlock whose Tag holds its category Id, so the cast and comparison
        // hold.
        foreach (TextBlock t in _categorias.Children)
            t.Background = (string)t.Tag == categoria ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) : Brushes.Transparent;
        _lista = Piezas.SinAdultos(sesion.SoloTelevision(), sesion.Catalogo.CategoriasLive, c => c.CategoriaId)
            .Where(c => categoria.Length == 0 || c.CategoriaId == categoria).ToList();
        _canales.Children.Clear();
        // Scrolling to the top before Mas makes the new list start at its first batch.
        _scrollCanales.ScrollToTop();
        Mas();
        // The schedule column moves to the first channel of the new category.
        if (_lista.Count > 0) _ = Programacion(_lista[0]);
    }

    /// <summary>La siguiente tanda de canales; cada uno pide lo que emite ahora.</summary>
    private void Mas()
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        // Skipping the rows already shown gives the next slice: with 100 rows and 230 channels,
        // this adds channels 100 to 149.
        foreach (var canal in _lista.Skip(_canales.Children.Count).Take(Tanda).ToList())
            _canales.Children.Add(Fila(sesion, canal));
    }

    private Border Fila(Sesion sesion, Canal canal)
    {
        var rejilla = new Grid();
        rejilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rejilla.ColumnDefinitions.Add(new ColumnDefinition());
        rejilla.Children.Add(new Border { Width = 64, Height = 40, Child = new ImagenRemota { Url = canal.Logo, AnchoDecodificado = 96, Stretch = Stretch.Uniform } });
        var textos = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        textos.Children.Add(Piezas.Texto($"{canal.Numero}   {canal.Nombre}", 16));
        var ahora = Piezas.Texto("", 13, Piezas.Gris);
        var avance = new ProgressBar { Height = 3, Maximum = 1, Margin = new Thickness(0, 4, 0, 0), BorderThickness = new Thickness(0), Foreground = (Brush)Application.Current.FindResource("Naranja"), Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), Visibility = Visibility.Collapsed };
        textos.Children.Add(ahora);
        textos.Children.Add(avance);
        rejilla.Children.Add(Piezas.EnFila(textos, 0, 1));
        var fila = new Border { Padding = new Thickness(8), CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 0, 6), Background = Piezas.Tarjeta, BorderThickness = new Thickness(2), Cursor = Cursors.Hand, Child = rejilla, Tag = canal, ToolTip = "Clic: programación  ·  Doble clic: ver" };
        fila.MouseLeftButtonUp += (_, _) => _ = Programacion(canal);
        // The double click is read on the button-down event through ClickCount, while the schedule
        // loads on button-up, so a double click also loads the schedule.
        fila.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Ver(canal); };
        // Not awaited: the row returns at once, and its now-playing text and bar fill in when the
        // EPG reply arrives; with nothing on now they stay empty and hidden.
        _ = PonerAhora(sesion, canal, ahora, avance);
        return fila;
    }

    private static async Task PonerAhora(Sesion sesion, Canal canal, TextBlock texto, ProgressBar avance)
    {
        // The current program is the one that started at or before now and ends after now.
        var actual = (await sesion.Api.EpgAsync(canal)).FirstOrDefault(p => p.Inicio <= DateTime.Now && DateTime.Now < p.Fin);
        if (actual == null) return;
        texto.Text = $"{actual.Inicio:HH:mm}  {actual.Titulo}";
        // The bar's Maximum is 1, so Progreso is read as a fraction.
        avance.Value = actual.Progreso;
        avance.Visibility = Visibility.Visible;
    }

    private void Ver(Canal canal)
    {
        int indice = _lista.IndexOf(canal);
        // After a category change the channel may no longer be in _lista; IndexOf then gives -1
        // and nothing opens.
        if (indice >= 0) Navegador.Ir(new PantallaReproductor(_lista, indice));
    }

    private async Task Programacion(Canal canal)
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        _elegido = canal;
        // Rows are matched through the Tag set in Fila; only rows loaded so far exist to be
        // highlighted.
        foreach (Border b in _canales.Children)
            b.BorderBrush = b.Tag == canal ? Brushes.White : Brushes.Transparent;
        _programas.Children.Clear();
        var cabeza = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        cabeza.Children.Add(Piezas.Boton("VER " + canal.Nombre.ToUpperInvariant(), () => Ver(canal), principal: true));
        _programas.Children.Add(cabeza);
        // Keeps programs that have not ended: the one on air and those still to come.
        var programas = (await sesion.Api.ArchivoAsync(canal)).Where(p => p.Fin > DateTime.Now).ToList();
        // A newer channel was chosen while this request was pending, so this reply is dropped.
        if (_elegido != canal) return;
        if (programas.Count == 0) _programas.Children.Add(Piezas.Texto("Este canal no tiene guía.", 16, Piezas.Gris));
        foreach (var p in programas) _programas.Children.Add(Programa(canal, p));
    }

    private static Border Programa(Canal canal, ProgramaEpg p)
    {
        var cuerpo = new StackPanel();
        // Only unfinished programs reach here, so a start at or before now means on air; those are
        // painted orange and get no reminder button.
        bool enEmision = p.Inicio <= DateTime.Now;
        cuerpo.Children.Add(Piezas.Texto($"{p.Inicio:ddd HH:mm}–{p.Fin:HH:mm}   {p.Titulo}", 16, enEmision ? (Brush)Application.Current.FindResource("Naranja") : Brushes.White));
        if (p.Descripcion.Length > 0) cuerpo.Children.Add(Piezas.Texto(p.Descripcion, 13, Piezas.Gris));
        if (!enEmision)
        {
            var acciones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // Rebuilds the button after each toggle so its text follows Recordatorios. Each build
            // captures puesto, so a click acts on the state the button shows.
            void Pintar()
            {
                acciones.Children.Clear();
                bool puesto = Recordatorios.Puesto(canal.StreamId, p.Inicio);
                acciones.Children.Add(Piezas.Boton(puesto ? "Olvidar" : "Recordar", () =>
                {
                    if (puesto)
                        foreach (var r in Recordatorios.Todos().Where(r => r.CanalId == canal.StreamId && r.Empieza == p.Inicio)) Recordatorios.Quitar(r.Id);
                    else
                        Recordatorios.Agregar(new Recordatorio { Programa = p.Titulo, Canal = canal.Nombre, CanalId = canal.StreamId, Empieza = p.Inicio });
                    Navegador.Aviso(puesto ? "Recordatorio quitado" : "Te aviso unos minutos antes y te cambio al canal");
                    Pintar();
                }));
            }
            Pintar();
            cuerpo.Children.Add(acciones);
        }
        return new Border { Background = Piezas.Tarjeta, CornerRadius = new CornerRadius(5), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8), Child = cuerpo };
    }
}
