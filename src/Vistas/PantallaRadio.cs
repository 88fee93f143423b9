/*
 * Shows the radio stations while playback itself stays in RadioServicio, so this screen only lists
 * stations, shows the service's state and sends it commands. It subscribes to Cambio on Loaded and
 * unsubscribes on Unloaded, so Pintar runs only while the screen is shown. PintarEmisoras keeps
 * only stations whose id is among the visible non-adult channels, with favourites first. A row
 * click hands that same list and the row index to the service, so the skip buttons move through
 * the stations in the order shown here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Las radios del catálogo, las favoritas primero, y la que suena con su estado y su canción.
/// La radio sigue al salir: la barra de abajo de la ventana la lleva.
/// </summary>
public sealed class PantallaRadio : UserControl
{
    private readonly StackPanel _emisoras = new();
    private readonly ImagenRemota _logo = new() { AnchoDecodificado = 300, Stretch = Stretch.Uniform };
    private readonly TextBlock _nombre = Piezas.Texto("Elige una emisora", 26);
    private readonly TextBlock _estado = Piezas.Texto("", 15, Piezas.Gris);
    private readonly Marquesina _cancion = new() { FontSize = 16, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Ecualizador _barritas = new() { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button _pausa;
    /// <summary>
    /// The list last handed to rows for playback; rebuilt on each PintarEmisoras.
    /// </summary>
    private List<EmisoraRadio> _lista = [];

    public PantallaRadio()
    {
        var raiz = Piezas.Pantalla("Radio", "IcRadio", out _);
        var cuerpo = Piezas.EnFila(new Grid { Margin = new Thickness(0, 18, 0, 0) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition());
        cuerpo.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _emisoras });

        var sonando = new StackPanel { Margin = new Thickness(40, 0, 0, 0), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        sonando.Children.Add(new Border { Width = 200, Height = 200, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(8), Background = Piezas.Tarjeta, Child = _logo });
        _nombre.Margin = new Thickness(0, 18, 0, 4);
        sonando.Children.Add(_nombre);
        sonando.Children.Add(_estado);
        _cancion.Foreground = (Brush)Application.Current.FindResource("Naranja");
        sonando.Children.Add(_cancion);
        _barritas.Color = (Brush)Application.Current.FindResource("Naranja");
        sonando.Children.Add(_barritas);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
        botones.Children.Add(Piezas.Boton("⏮", () => RadioServicio.Saltar(-1)));
        _pausa = Piezas.Boton("Pausa", RadioServicio.Alternar, principal: true);
        botones.Children.Add(_pausa);
        botones.Children.Add(Piezas.Boton("⏭", () => RadioServicio.Saltar(1)));
        botones.Children.Add(Piezas.Boton("Apagar", RadioServicio.Detener));
        sonando.Children.Add(botones);
        cuerpo.Children.Add(Piezas.EnFila(sonando, 0, 1));
        raiz.Children.Add(cuerpo);
        Content = raiz;

        // Pintar runs right after subscribing so the panel shows the current state without waiting
        // for a change.
        Loaded += (_, _) => { RadioServicio.Cambio += Pintar; PintarEmisoras(); Pintar(); };
        Unloaded += (_, _) => RadioServicio.Cambio -= Pintar;
    }

    /// <summary>Las favoritas primero; la lista que suena es la que se ve.</summary>
    private void PintarEmisoras()
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        var favoritas = sesion.EmisorasFavoritas().Select(e => e.Id).ToHashSet();
        // Stream ids of channels left after removing adult categories; a station must be among
        // them to be listed.
        var visibles = Piezas.SinAdultos(sesion.Catalogo.Canales, sesion.Catalogo.CategoriasLive, c => c.CategoriaId).Select(c => c.StreamId).ToHashSet();
        // OrderBy is stable, so each group keeps the session's order, e.g. A, B*, C, D* (starred
        // are favourites) becomes B, D, A, C.
        _lista = sesion.Emisoras().Where(e => visibles.Contains(e.Id)).OrderBy(e => favoritas.Contains(e.Id) ? 0 : 1).ToList();
        _emisoras.Children.Clear();
        if (_lista.Count == 0) _emisoras.Children.Add(Piezas.Texto("Tu proveedor no tiene radios.", 18, Piezas.Gris));
        for (int i = 0; i < _lista.Count; i++)
        {
            // A copy of i, so each row's handler keeps its own index.
            int cual = i;
            var emisora = _lista[i];
            var fila = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent };
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.ColumnDefinitions.Add(new ColumnDefinition());
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.Children.Add(new Border { Width = 48, Height = 48, Child = new ImagenRemota { Url = emisora.Logo, AnchoDecodificado = 96, Stretch = Stretch.Uniform } });
            var nombre = Piezas.Texto(emisora.Nombre, 17);
            nombre.VerticalAlignment = VerticalAlignment.Center;
            nombre.Margin = new Thickness(12, 0, 0, 0);
            fila.Children.Add(Piezas.EnFila(nombre, 0, 1));
            // Toggling rebuilds the whole list, which may move the station between groups and
            // change the indices.
            var estrella = Piezas.Boton(favoritas.Contains(emisora.Id) ? "★" : "☆", () => { sesion.AlternarEmisora(emisora); PintarEmisoras(); });
            estrella.ToolTip = "Favorita";
            fila.Children.Add(Piezas.EnFila(estrella, 0, 2));
            // Clicks coming from the star button do not start playback.
            fila.MouseLeftButtonUp += (_, e) => { if (e.Source is not Button) RadioServicio.Reproducir(_lista, cual); };
            _emisoras.Children.Add(new Border { Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), CornerRadius = new CornerRadius(5), Background = Piezas.Tarjeta, Child = fila });
        }
    }

    /// <summary>
    /// Copies the service's station, status, song and playing flag into the panel. With no station,
    /// the placeholder text and an empty logo are shown.
    /// </summary>
    private void Pintar()
    {
        var emisora = RadioServicio.Emisora;
        _nombre.Text = emisora?.Nombre ?? "Elige una emisora";
        _logo.Url = emisora?.Logo ?? "";
        _estado.Text = RadioServicio.Estado;
        _cancion.Texto = RadioServicio.Cancion;
        _barritas.Sonando = RadioServicio.Sonando;
        ((TextBlock)_pausa.Content).Text = RadioServicio.Sonando ? "Pausa" : "Escuchar";
    }
}
