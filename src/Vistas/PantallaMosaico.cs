/*
 * Plays four live channels at once. The constructor loads the session's TV channels without adult
 * categories and builds a clickable list on the left and a 2×2 grid of VideoEnBitmap tiles. Each
 * Cuadro remembers the index into _canales it shows. _elegido marks the selected tile, the only
 * one with sound and the target of list clicks. On Loaded the radio is paused and every tile
 * restarts its channel; on Unloaded all four stop and the radio may resume.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Cuatro canales a la vez. Sólo suena el cuadro elegido; la lista pone un canal en él y el doble
/// clic lo abre en el reproductor. Al salir se paran los cuatro.
/// </summary>
public sealed class PantallaMosaico : UserControl
{
    private sealed record Cuadro(Border Marco, VideoEnBitmap Video, TextBlock Nombre)
    {
        /// <summary>
        /// Index into _canales, or -1 for an empty tile.
        /// </summary>
        public int Canal { get; set; } = -1;
    }

    private readonly List<Canal> _canales;
    private readonly List<Cuadro> _cuadros = [];
    private int _elegido;
    /// <summary>
    /// Result of RadioServicio.Pausar on Loaded, checked on Unloaded to decide whether to resume
    /// the radio.
    /// </summary>
    private bool _radioPausada;

    public PantallaMosaico()
    {
        var sesion = Sesion.Actual;
        // Without a session the list is empty, so the list column and the tiles stay empty.
        _canales = sesion == null ? [] : Piezas.SinAdultos(sesion.SoloTelevision(), sesion.Catalogo.CategoriasLive, c => c.CategoriaId).ToList();

        var raiz = Piezas.Pantalla("Mosaico", "IcMosaic", out _);
        var cuerpo = Piezas.EnFila(new Grid { Margin = new Thickness(0, 14, 0, 0) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition());

        var lista = new StackPanel();
        for (int i = 0; i < _canales.Count; i++)
        {
            int cual = i;
            var fila = Piezas.Texto($"{_canales[i].Numero}   {_canales[i].Nombre}", 15);
            fila.Padding = new Thickness(10, 7, 10, 7);
            fila.Cursor = Cursors.Hand;
            // The target tile is read at click time, so the channel goes into whichever tile is
            // selected then.
            fila.MouseLeftButtonUp += (_, _) => Poner(_cuadros[_elegido], cual);
            lista.Children.Add(fila);
        }
        cuerpo.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = lista });

        var rejilla = new Grid { Margin = new Thickness(16, 0, 0, 0) };
        rejilla.RowDefinitions.Add(new RowDefinition());
        rejilla.RowDefinitions.Add(new RowDefinition());
        rejilla.ColumnDefinitions.Add(new ColumnDefinition());
        rejilla.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 4; i++)
        {
            int cual = i;
            var video = new VideoEnBitmap();
            var nombre = new TextBlock { Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(10, 6, 10, 6), VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left };
            var marco = new Border { Margin = new Thickness(4), BorderThickness = new Thickness(3), Background = Brushes.Black, Cursor = Cursors.Hand, Child = new Grid { Children = { video, nombre } } };
            var cuadro = new Cuadro(marco, video, nombre);
            // On failure the label becomes the channel name plus " · sin señal", or just " · sin
            // señal" if no channel was set.
            video.Fallo += () => nombre.Text = (cuadro.Canal >= 0 ? _canales[cuadro.Canal].Nombre : "") + " · sin señal";
            marco.MouseLeftButtonDown += (_, e) =>
            {
                // A double click on a tile with a channel opens the full player with the whole
                // list at that index. Any other click, including the first click of a double,
                // selects the tile.
                if (e.ClickCount == 2 && cuadro.Canal >= 0) Navegador.Ir(new PantallaReproductor(_canales, cuadro.Canal));
                else Elegir(cual);
            };
            // Row i / 2 and column i % 2 place tiles 0 to 3 at (0,0), (0,1), (1,0), (1,1).
            rejilla.Children.Add(Piezas.EnFila(marco, i / 2, i % 2));
            _cuadros.Add(cuadro);
        }
        cuerpo.Children.Add(Piezas.EnFila(rejilla, 0, 1));
        raiz.Children.Add(cuerpo);
        Content = raiz;

        // Al volver del reproductor, los cuatro siguen donde estaban. La radio calla mientras tanto.
        Loaded += (_, _) =>
        {
            _radioPausada = RadioServicio.Pausar();
            for (int i = 0; i < _cuadros.Count; i++)
                Poner(_cuadros[i], _cuadros[i].Canal >= 0 ? _cuadros[i].Canal : i < _canales.Count ? i : -1);
            // Reapplies the border and mute state after the tiles are restarted.
            Elegir(_elegido);
        };
        Unloaded += (_, _) =>
        {
            foreach (var c in _cuadros) c.Video.Parar();
            // Resumes only if the radio was paused on Loaded and is not playing now, since
            // Alternar toggles.
            if (_radioPausada && !RadioServicio.Sonando) RadioServicio.Alternar();
        };
    }

    private void Poner(Cuadro cuadro, int canal)
    {
        var sesion = Sesion.Actual;
        // An out-of-range index leaves the tile unchanged.
        if (sesion == null || canal < 0 || canal >= _canales.Count) return;
        cuadro.Canal = canal;
        cuadro.Nombre.Text = _canales[canal].Nombre;
        // The second argument is true for every tile but the selected one.
        cuadro.Video.Reproducir(sesion.Api.UrlCanal(_canales[canal]), cuadro != _cuadros[_elegido], null);
    }

    /// <summary>El sonido va con el cuadro elegido.</summary>
    private void Elegir(int cual)
    {
        _elegido = cual;
        for (int i = 0; i < _cuadros.Count; i++)
        {
            // The selected tile gets the "Naranja" border and sound; all others get a transparent
            // border and are muted.
            _cuadros[i].Marco.BorderBrush = i == cual ? (Brush)Application.Current.FindResource("Naranja") : Brushes.Transparent;
            _cuadros[i].Video.Silenciado = i != cual;
        }
    }
}
