using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using AllTv.App.Controles;
using AllTv.App.Nucleo;
using AllTv.App.Vistas;

namespace AllTv.App;

public partial class VentanaPrincipal : Window
{
    private DispatcherTimer? _relojAviso;
    private Rect _limitesAntesPip;
    private WindowState _estadoAntesPip;
    private WindowStyle _estiloAntesPip;
    private ResizeMode _modoAntesPip;
    private double _minAnchoAntesPip;
    private double _minAltoAntesPip;

    public VentanaPrincipal()
    {
        InitializeComponent();
        Navegador.Enlazar(this, Contenido);
        Loaded += AlCargar;

        // Escape y F11 por la ventana y no por cada pantalla.
        PreviewKeyDown += AlPulsarTecla;

        Recordatorios.Toca += AlTocarRecordatorio;
        Closed += (_, _) => Recordatorios.Toca -= AlTocarRecordatorio;
    }

    private void AlTocarRecordatorio(Recordatorio r)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The remaining time is taken when the dispatcher runs this, not when the event fired.
            // For example, 4 min 40 s left gives "en 5 min", and 5 s or less gives "ahora".
            TimeSpan faltan = r.Empieza - DateTime.Now;
            string cuando = faltan.TotalSeconds > 5 ? $"en {Math.Max(1, (int)Math.Round(faltan.TotalMinutes))} min" : "ahora";
            MostrarAviso($"«{r.Programa}» empieza {cuando} en {r.Canal}. Te cambio ahí.", 8000);

            // A start that is due or already past still waits one second, so the notice is shown
            // before the channel changes.
            var reloj = new DispatcherTimer { Interval = faltan.TotalSeconds > 1 ? faltan : TimeSpan.FromSeconds(1) };
            reloj.Tick += (_, _) =>
            {
                // The timer is stopped first so it fires only once. The reminder is then removed
                // whether or not the channel is still listed.
                reloj.Stop();
                Recordatorios.Quitar(r.Id);
                CambiarAlCanal(r);
            };
            reloj.Start();
        });
    }

    private void CambiarAlCanal(Recordatorio r)
    {
        Sesion? sesion = Sesion.Actual;
        if (sesion == null) return;
        var canales = sesion.SoloTelevision();
        // The channel is matched by stream id among TV channels only. A missing one shows a notice
        // instead of opening the player.
        int i = canales.FindIndex(c => c.StreamId == r.CanalId);
        if (i < 0) { MostrarAviso($"«{r.Canal}» ya no está en la lista de canales.", 4000); return; }
        Navegador.Ir(new PantallaReproductor(canales, i));
    }

    private void AlCargar(object remitente, RoutedEventArgs e)
    {
        // Reminders start only after the window has loaded, so Toca finds the handler already
        // attached.
        Recordatorios.Arrancar();

        Ajustes ajustes = Almacen.Ajustes;
        var perfiles = Almacen.Perfiles();
        PerfilGuardado? ultimo = perfiles.FirstOrDefault(p => p.Id == ajustes.PerfilActivo);

        // Auto entry needs a saved active profile that still exists; otherwise a single profile
        // opens directly, several show the picker, and none shows the sign-in screen.
        if (ajustes.EntrarSolo && ultimo != null)
            Navegador.Reemplazar(new PantallaCarga(ultimo));
        else if (perfiles.Count == 1)
            Navegador.Reemplazar(new PantallaCarga(perfiles[0]));
        else if (perfiles.Count > 1)
            Navegador.Reemplazar(new PantallaUsuarios(esElInicio: true));
        else
            Navegador.Reemplazar(new PantallaEntrada());

        // Al final, con el UserControl ya puesto: si va antes, el layout todavía no existe y
        // la ventana arranca torcida.
        if (ajustes.PantallaCompleta) PantallaCompleta(true, recordar: false);

        // The subscription is never removed; this window is expected to live as long as the app.
        RadioServicio.Cambio += RefrescarRadio;
        RefrescarRadio();

        VentanaActualizacion.RevisarAlArrancarAsync();   // en segundo plano: si hay versión nueva, avisa y pregunta
    }

    private void RefrescarRadio()
    {
        bool hay = RadioServicio.HayAlgo;
        bool enPantallaDeRadio = Navegador.Actual is PantallaRadio;

        // The bar stays hidden on the radio screen itself, since that screen already shows the
        // same controls.
        BarraRadio.Visibility = hay && !enPantallaDeRadio && !EnPip ? Visibility.Visible : Visibility.Collapsed;

        // En la pantalla de mosaico y en la ventanita el botón de pantalla completa se retira.
        BotonPantallaCompleta.Visibility = Navegador.Actual is PantallaMosaico || EnPip ? Visibility.Collapsed : Visibility.Visible;

        // Con la barra de radio a la vista, el botón se sube encima de ella.
        BotonPantallaCompleta.Margin = BarraRadio.Visibility == Visibility.Visible
            ? new Thickness(0, 0, 18, 94)
            : new Thickness(0, 0, 18, 18);

        // With no radio, the bar fields keep their last values; they are hidden, so they are not
        // cleared.
        if (!hay) return;

        EmisoraRadio? emisora = RadioServicio.Emisora;
        RadioNombre.Text = emisora?.Nombre ?? "";
        RadioEstado.Text = RadioServicio.Estado.Length > 0 ? RadioServicio.Estado : "ALL TV";

        string cancion = RadioServicio.Cancion;
        RadioFilaCancion.Visibility = cancion.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RadioCancion.Texto = cancion;
        RadioCancion.FontSize = 13;
        RadioCancion.Foreground = (System.Windows.Media.Brush)FindResource("Naranja");
        RadioBarritas.Color = (System.Windows.Media.Brush)FindResource("Naranja");
        RadioBarritas.Sonando = RadioServicio.Sonando;

        RadioLogo.Url = emisora?.Logo ?? "";
        RadioIconoPausa.Clave = RadioServicio.Sonando ? "IcPause" : "IcPlay";
    }

    /// <summary>La pantalla de dentro llama a esto cuando cambia de contexto, para que la barra no se quede de antes.</summary>
    public void RevisarBarraRadio() => RefrescarRadio();

    private void AlPulsarAbrirRadio(object remitente, MouseButtonEventArgs e)
    {
        Navegador.Ir(new PantallaRadio());
    }

    private void AlPulsarRadioPausa(object remitente, RoutedEventArgs e) => RadioServicio.Alternar();
    private void AlPulsarRadioAnterior(object remitente, RoutedEventArgs e) => RadioServicio.Saltar(-1);
    private void AlPulsarRadioSiguiente(object remitente, RoutedEventArgs e) => RadioServicio.Saltar(1);
    private void AlPulsarRadioApagar(object remitente, RoutedEventArgs e) => RadioServicio.Detener();

    // Escape: sale de la ventanita; si no, de la pantalla completa; si no, atrás.
    // F11 alterna la pantalla completa, salvo en la ventanita.
    private void AlPulsarTecla(object remitente, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape when EnPip:
                ModoPip(false);
                e.Handled = true;
                return;

            case Key.F11 when EnPip:
                e.Handled = true;      // en la ventanita el tamaño no se cambia
                return;

            case Key.F11:
                AlternarPantallaCompleta();
                e.Handled = true;
                return;

            case Key.Escape:
                // WindowStyle None outside PiP means full screen, so Escape leaves full screen
                // before it ever navigates back.
                if (WindowStyle == WindowStyle.None) { AlternarPantallaCompleta(); e.Handled = true; }
                else if (Navegador.Atras()) e.Handled = true;
                return;
        }
    }

    private void AlPulsarPantallaCompleta(object remitente, RoutedEventArgs e) => AlternarPantallaCompleta();

    /// <summary>F11 o el botón: si está a pantalla completa vuelve al tamaño normal y al sitio.</summary>
    public void AlternarPantallaCompleta() => PantallaCompleta(WindowStyle != WindowStyle.None);

    public void PantallaCompleta(bool activar, bool recordar = true)
    {
        if (activar)
        {
            // The style is set before maximizing so the maximized window covers the taskbar area
            // with no border.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
        }

        IconoPantallaCompleta.Clave = activar ? "IcSalirPantallaCompleta" : "IcPantallaCompleta";
        BotonPantallaCompleta.ToolTip = activar ? "Exit full screen (F11)" : "Full screen (F11)";

        // At startup the stored value is only applied, so it is not written back.
        if (!recordar) return;

        Almacen.Ajustes.PantallaCompleta = activar;
        Almacen.GuardarAjustes();
    }

    /// <summary>Para las pantallas que necesitan saber si se está viendo a pantalla completa.</summary>
    public bool EstaEnPantallaCompleta => WindowStyle == WindowStyle.None && !EnPip;

    // ---- modo ventanita (PiP) -------------------------------------------------

    public bool EnPip { get; private set; }
    public event Action<bool>? CambioPip;

    /// <summary>Ventanita siempre por encima, sin marco y sin barras: un rectángulo de vídeo para tenerlo a un lado mientras se mira otra cosa.</summary>
    public void ModoPip(bool activar)
    {
        // Repeated calls are ignored, so the saved pre-PiP state is never overwritten by PiP
        // values.
        if (activar == EnPip) return;

        if (activar)
        {
            // Del tamaño y el sitio en que estaba, para volver igual y no en el centro de la pantalla.
            _estadoAntesPip = WindowState;
            _estiloAntesPip = WindowStyle;
            _modoAntesPip = ResizeMode;
            _minAnchoAntesPip = MinWidth;
            _minAltoAntesPip = MinHeight;
            // For a maximized or minimized window, RestoreBounds gives the normal-size rectangle
            // to return to.
            _limitesAntesPip = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;

            // The window is set to Normal first; Left, Top and size do not take effect on a
            // maximized window.
            WindowState = WindowState.Normal;
            MinWidth = 320; MinHeight = 180;        // bajo el mínimo normal, si no la manija no deja rebajar más
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;      // se estira como un panel cualquiera
            Topmost = true;

            var area = SystemParameters.WorkArea;
            Width = 480;
            Height = 270;                           // 16:9
            // For example, on a 1920x1040 work area the window is placed at 1420,750.
            Left = area.Right - Width - 20;         // esquina de abajo a la derecha
            Top = area.Bottom - Height - 20;

            BotonPantallaCompleta.Visibility = Visibility.Collapsed;
            BarraRadio.Visibility = Visibility.Collapsed;
        }
        else
        {
            Topmost = false;
            WindowStyle = _estiloAntesPip;
            ResizeMode = _modoAntesPip;
            MinWidth = _minAnchoAntesPip;
            MinHeight = _minAltoAntesPip;

            // Bounds are restored before WindowState, so a maximized window un-maximizes to its
            // old rectangle.
            if (!_limitesAntesPip.IsEmpty)
            {
                Left = _limitesAntesPip.Left; Top = _limitesAntesPip.Top;
                Width = _limitesAntesPip.Width; Height = _limitesAntesPip.Height;
            }
            WindowState = _estadoAntesPip;
        }

        EnPip = activar;
        if (!activar) RefrescarRadio();   // vuelven la barra de radio y el botón
        CambioPip?.Invoke(activar);
    }

    /// <summary>Mover la ventanita agarrándola desde cualquier sitio del vídeo.</summary>
    public void ArrastrarPip()
    {
        IntPtr ventana = new WindowInteropHelper(this).Handle;
        if (ventana == IntPtr.Zero) return;
        // Mouse capture is released, then a title-bar click is faked so Windows runs its own drag
        // loop on a borderless window.
        ReleaseCapture();
        SendMessage(ventana, 0x00A1, (IntPtr)2, IntPtr.Zero);   // WM_NCLBUTTONDOWN + HTCAPTION
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr ventana, int mensaje, IntPtr w, IntPtr l);

    /// <summary>Un globito de aviso que se va solo.</summary>
    public void MostrarAviso(string texto, int milisegundos = 2200)
    {
        AvisoTexto.Text = texto;
        Aviso.Visibility = Visibility.Visible;
        // A new notice replaces the old one, and the old timer is stopped so it cannot hide the
        // new text early.
        _relojAviso?.Stop();
        _relojAviso = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milisegundos) };
        _relojAviso.Tick += (_, _) => { _relojAviso.Stop(); Aviso.Visibility = Visibility.Collapsed; };
        _relojAviso.Start();
    }
}
