using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// El vídeo a todo el tamaño. En directo se pasa de canal en vuelta (botones, ↑ ↓, RePág AvPág)
/// y se ve lo que emite ahora y después; a la carta hay barra para moverse, ← → para saltar y
/// se sigue por donde se dejó. Los controles se esconden cuando el ratón se queda quieto.
/// </summary>
public sealed class PantallaReproductor : UserControl, IPantallaConAtras
{
    private const int SaltoMs = 10_000;

    private readonly List<Canal>? _canales;
    private int _indice;
    private readonly string _url = "", _clave = "";
    private readonly bool _desdeElPrincipio;

    private readonly VideoEnBitmap _video = new();
    private readonly Grid _controles = new();
    private readonly TextBlock _titulo = Piezas.Texto("", 22);
    private readonly TextBlock _guia = Piezas.Texto("", 15, Piezas.Tenue);
    private readonly TextBlock _mensaje = Piezas.Texto("", 20);
    private readonly TextBlock _tiempo = Piezas.Texto("", 14, Piezas.Tenue);
    private readonly Slider _barra = new() { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _pausa;
    private readonly Grid _abajo = new() { VerticalAlignment = VerticalAlignment.Bottom };
    private readonly Border _lista = new() { Width = 360, HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x10, 0x12, 0x18)), Visibility = Visibility.Collapsed };
    private readonly DispatcherTimer _reposo = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private bool _porReanudar;
    private bool _moviendo;
    private bool _radioPausada;
    private DateTime _guardado;

    public PantallaReproductor(List<Canal> canales, int indice) : this()
    {
        _canales = canales;
        _indice = indice;
        _barra.Visibility = _tiempo.Visibility = Visibility.Collapsed;
        var abajo = (StackPanel)_pausa.Parent;
        abajo.Children.Insert(0, Redondo("IcSkipPrevious", "Canal anterior", () => Zapear(-1)));
        abajo.Children.Add(Redondo("IcSkipNext", "Canal siguiente", () => Zapear(1)));
        abajo.Children.Add(Redondo("IcList", "Canales", AlternarLista));
        var filas = new StackPanel();
        for (int i = 0; i < canales.Count; i++)
        {
            int cual = i;
            var fila = Piezas.Texto($"{canales[i].Numero}   {canales[i].Nombre}", 16);
            fila.Padding = new Thickness(16, 10, 16, 10);
            fila.Cursor = Cursors.Hand;
            fila.MouseLeftButtonUp += (_, _) => { _indice = cual; _lista.Visibility = Visibility.Collapsed; Abrir(); };
            filas.Children.Add(fila);
        }
        _lista.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = filas };
    }

    public PantallaReproductor(string url, string titulo, string clave, bool desdeElPrincipio) : this()
    {
        _url = url;
        _clave = clave;
        _desdeElPrincipio = desdeElPrincipio;
        _titulo.Text = titulo;
        _guia.Visibility = Visibility.Collapsed;
        var abajo = (StackPanel)_pausa.Parent;
        abajo.Children.Insert(0, Redondo("IcReplay10", "10 segundos atrás", () => Saltar(-SaltoMs)));
        abajo.Children.Add(Redondo("IcForward10", "10 segundos adelante", () => Saltar(SaltoMs)));
    }

    private PantallaReproductor()
    {
        Background = Brushes.Black;
        Focusable = true;
        _video.Stretch = Stretch.Uniform;
        _mensaje.HorizontalAlignment = HorizontalAlignment.Center;
        _mensaje.VerticalAlignment = VerticalAlignment.Center;

        var arriba = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18) };
        arriba.Children.Add(Redondo("IcPlayerBack", "Atrás", () => Navegador.Atras()));
        var textos = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(_titulo);
        textos.Children.Add(_guia);
        arriba.Children.Add(textos);

        _pausa = Redondo("IcPause", "Pausa (Espacio)", AlternarPausa);
        var botones = new StackPanel { Orientation = Orientation.Horizontal };
        botones.Children.Add(_pausa);
        botones.Children.Add(Redondo("IcPictureInPicture", "Ventanita", () => Navegador.Ventana?.ModoPip(!Navegador.Ventana.EnPip)));
        var abajo = _abajo;
        abajo.ColumnDefinitions.Add(new ColumnDefinition());
        abajo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        abajo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        abajo.Children.Add(_barra);
        abajo.Children.Add(Piezas.EnFila(_tiempo, 0, 1));
        _tiempo.VerticalAlignment = VerticalAlignment.Center;
        _tiempo.Margin = new Thickness(0, 0, 16, 0);
        abajo.Children.Add(Piezas.EnFila(botones, 0, 2));

        _controles.Background = new LinearGradientBrush(Color.FromArgb(0xA0, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90) { Opacity = 0.9 };
        _controles.Children.Add(arriba);
        _controles.Children.Add(abajo);
        Content = new Grid { Children = { _video, _mensaje, _controles, _lista } };

        _barra.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _moviendo = true));
        _barra.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _moviendo = false; _video.Ir((long)_barra.Value); }));
        // Un clic en la pista: el Slider ya llevó el valor a ese punto y marcó el evento como hecho.
        _barra.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) => { if (e.Handled) _video.Ir((long)_barra.Value); }), true);
        _video.Fallo += () => _mensaje.Text = "No se pudo reproducir. El canal o el contenido no responde.";
        _video.Termino += () =>
        {
            if (_canales != null) { _mensaje.Text = "La emisión se ha cortado."; return; }
            GuardarAvance(terminado: true);
            Navegador.Atras();
        };
        _reposo.Tick += (_, _) => { _reposo.Stop(); if (_lista.Visibility != Visibility.Visible) Mostrar(false); };
        _reloj.Tick += (_, _) => Avanzar();
        MouseMove += (_, _) => Mostrar(true);
        MouseLeftButtonDown += (_, e) => { if (Navegador.Ventana?.EnPip == true && e.Source is not Button) Navegador.Ventana.ArrastrarPip(); };
        PreviewKeyDown += AlTeclear;
        Loaded += AlCargar;
        Unloaded += AlSalir;
    }

    private void AlCargar(object remitente, RoutedEventArgs e)
    {
        if (Navegador.Ventana != null) Navegador.Ventana.CambioPip += AlCambiarPip;
        // La radio calla mientras se ve un vídeo, y vuelve al salir.
        _radioPausada = RadioServicio.Pausar();
        Abrir();
        _reloj.Start();
        Mostrar(true);
        Focus();
    }

    private void AlSalir(object remitente, RoutedEventArgs e)
    {
        GuardarAvance();
        _reloj.Stop();
        _reposo.Stop();
        _video.Parar();
        if (Navegador.Ventana != null)
        {
            Navegador.Ventana.CambioPip -= AlCambiarPip;
            if (Navegador.Ventana.EnPip) Navegador.Ventana.ModoPip(false);
        }
        if (_radioPausada && !RadioServicio.Sonando) RadioServicio.Alternar();
    }

    private void AlCambiarPip(bool enPip)
    {
        Mostrar(!enPip);
        Cursor = null;
    }

    private void Abrir()
    {
        _mensaje.Text = "";
        if (_canales == null)
        {
            var avance = _desdeElPrincipio || _clave.Length == 0 ? null : Sesion.Actual?.Progreso(_clave);
            _porReanudar = avance is { Segundos: > 0 } a && (a.Duracion == 0 || a.Segundos < a.Duracion - 30);
            _video.Reproducir(_url, false, null);
            return;
        }
        var sesion = Sesion.Actual;
        if (sesion == null || _canales.Count == 0) return;
        var canal = _canales[_indice];
        _titulo.Text = $"{canal.Numero}  {canal.Nombre}";
        _guia.Text = "";
        _video.Reproducir(sesion.Api.UrlCanal(canal), false, null);
        _ = PonerGuia(sesion, canal);
        Mostrar(true);
    }

    private async Task PonerGuia(Sesion sesion, Canal canal)
    {
        var programas = await sesion.Api.EpgAsync(canal);
        if (_canales == null || _canales[_indice] != canal) return;
        var ahora = programas.FirstOrDefault(p => p.Fin > DateTime.Now);
        var despues = ahora == null ? null : programas.FirstOrDefault(p => p.Inicio >= ahora.Fin);
        _guia.Text = ahora == null ? "Sin guía" : $"Ahora: {ahora.Titulo} ({ahora.Inicio:HH:mm}–{ahora.Fin:HH:mm})"
            + (despues == null ? "" : $"     Después: {despues.Titulo} ({despues.Inicio:HH:mm})");
    }

    private void Zapear(int paso)
    {
        if (_canales == null || _canales.Count == 0) return;
        _indice = ((_indice + paso) % _canales.Count + _canales.Count) % _canales.Count;
        Abrir();
    }

    private void Saltar(long ms)
    {
        if (_canales == null) _video.Ir(_video.Tiempo + ms);
    }

    private void AlternarPausa()
    {
        bool pausar = !_video.Pausado;
        _video.Pausar(pausar);
        ((Icono)_pausa.Content).Clave = pausar ? "IcPlay" : "IcPause";
    }

    private void AlternarLista()
    {
        _lista.Visibility = _lista.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        Mostrar(true);
    }

    /// <summary>Atrás cierra primero la lista de canales.</summary>
    public bool ManejaAtras()
    {
        if (_lista.Visibility != Visibility.Visible) return false;
        _lista.Visibility = Visibility.Collapsed;
        return true;
    }

    private void AlTeclear(object remitente, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up or Key.PageUp when _canales != null: Zapear(-1); break;
            case Key.Down or Key.PageDown when _canales != null: Zapear(1); break;
            case Key.Left: Saltar(-SaltoMs); break;
            case Key.Right: Saltar(SaltoMs); break;
            case Key.Space: AlternarPausa(); break;
            default: return;
        }
        Mostrar(true);
        e.Handled = true;
    }

    private void Mostrar(bool ver)
    {
        bool enPip = Navegador.Ventana?.EnPip == true;
        _controles.Visibility = ver && !enPip ? Visibility.Visible : Visibility.Collapsed;
        // La fila de abajo, encima de la barra de radio y lejos del botón de pantalla completa de la ventana.
        _abajo.Margin = new Thickness(18, 18, 80, Navegador.Ventana?.BarraRadio.Visibility == Visibility.Visible ? 94 : 18);
        Cursor = ver || enPip ? null : Cursors.None;
        _reposo.Stop();
        if (ver) _reposo.Start();
    }

    private void Avanzar()
    {
        long largo = _video.Largo;
        if (_canales != null || largo <= 0) return;
        if (_porReanudar && Sesion.Actual?.Progreso(_clave) is { } avance)
        {
            _porReanudar = false;
            _video.Ir(avance.Segundos * 1000);
        }
        if (!_moviendo)
        {
            _barra.Maximum = largo;
            _barra.Value = _video.Tiempo;
        }
        _tiempo.Text = $"{Reloj(_video.Tiempo)} / {Reloj(largo)}";
        if (DateTime.Now - _guardado > TimeSpan.FromSeconds(15)) GuardarAvance();
    }

    private void GuardarAvance(bool terminado = false)
    {
        var sesion = Sesion.Actual;
        long largo = _video.Largo;
        if (sesion == null || _canales != null || _clave.Length == 0 || largo <= 0 || _porReanudar) return;
        _guardado = DateTime.Now;
        sesion.GuardarProgreso(_clave, terminado ? largo / 1000 : _video.Tiempo / 1000, largo / 1000);
    }

    private static string Reloj(long ms) => TimeSpan.FromMilliseconds(ms).ToString(ms >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss");

    private static Button Redondo(string icono, string ayuda, Action alPulsar)
    {
        var boton = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonIcono"), Width = 52, Height = 52, Margin = new Thickness(4, 0, 4, 0),
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), ToolTip = ayuda,
            Content = new Icono { Clave = icono, Width = 26, Height = 26, Color = Brushes.White },
        };
        boton.Click += (_, _) => alPulsar();
        return boton;
    }
}
