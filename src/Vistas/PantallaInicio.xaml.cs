using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AllTv.App.Controles;
using AllTv.App.Nucleo;
using Media = System.Windows.Media;

namespace AllTv.App.Vistas;

/// <summary>El menú principal: un banner grande con lo destacado, una tira de categorías debajo,
/// y arriba la fecha, la lupa, los avisos y un chip de perfil. Por aquí se entra a todo.
///
/// La caducidad y el saludo se ponen al entrar; la fecha y la hora se repintan con un reloj de
/// veinte segundos.</summary>
public partial class PantallaInicio : UserControl, IPantallaQueVuelve
{
    private bool _descargando;
    public PantallaInicio()
    {
        InitializeComponent();
        // Refrescar returns early with no session, which leaves the date empty until the first
        // clock tick twenty seconds later.
        Loaded += (_, _) => { Refrescar(); ContarAvisos(); Destacado.Iniciar(); };
        // The clock updates every twenty seconds, so the minute shown can lag the real one by up
        // to that long.
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        reloj.Tick += (_, _) => PonerFechaYHora();
        Loaded += (_, _) => reloj.Start();
        // Stopping the clock and the banner on unload keeps them from ticking while another screen
        // is shown. AlVolver resumes the banner, and Loaded starts the clock again.
        Unloaded += (_, _) => { reloj.Stop(); Destacado.Detener(); };
    }

    /// <summary>Cuando volvemos de otra pantalla el banner debe retomar y los datos
    /// refrescarse por si ha cambiado el perfil o la lista.</summary>
    public void AlVolver()
    {
        // Refrescar rebuilds the category strip and chip, so a profile or catalogue change made
        // elsewhere shows up on return.
        Refrescar();
        Destacado.Reanudar();
    }

    private void PonerFechaYHora()
    {
        Fecha.Text = DateTime.Now.ToString("ddd, d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)
                   + "   ·   " + DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>El botón de recargar le dice a quien mira cuándo se bajó la última vez el catálogo
    /// y, si han pasado más de doce horas o nunca se bajó, le enciende un puntito.</summary>
    private void PonerEstadoCatalogo(Sesion sesion)
    {
        DateTime cuando = sesion.Catalogo.Descargado;
        BotonActualizar.ToolTip = (cuando == default ? "Actualizar catálogo" : "Actualizar catálogo · última vez " + HaceCuanto(cuando));
        // A never-downloaded catalogue has the default date, and that is treated as stale.
        // Otherwise the difference from now would be huge but the tooltip would show a meaningless
        // "days ago".
        bool vieja = cuando == default || DateTime.Now - cuando > TimeSpan.FromHours(12);
        PuntoActualizar.Visibility = vieja ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Refrescar()
    {
        Sesion? sesion = Sesion.Actual;
        if (sesion is null) return;

        PonerFechaYHora();

        PonerChipPerfil();
        PonerEstadoCatalogo(sesion);
        PonerCategorias(sesion);

        DateTime? caduca = sesion.Cuenta.Expira;
        Caducidad.Text = caduca is null
            ? "Vence :  sin caducidad"
            : "Vence :  " + caduca.Value.ToString("d 'de' MMMM 'de' yyyy", System.Globalization.CultureInfo.CurrentCulture);

        // The name falls back first to the account user, then to the profile's stored user, so the
        // greeting never ends with a blank after trimming an empty profile name.
        string nombrePerfil = sesion.Perfil.Nombre.Trim();
        if (nombrePerfil.Length == 0) nombrePerfil = sesion.Cuenta.Usuario;
        if (nombrePerfil.Length == 0) nombrePerfil = sesion.Perfil.Datos.Usuario;
        Saludo.Text = SaludoDelDia() + " " + nombrePerfil;
    }

    /// <summary>El número de la marca de las notificaciones: sale de contar los avisos. Si algo
    /// falla la marca se queda como está.</summary>
    private async Task ContarAvisos()
    {
        try
        {
            int cuantos = await Avisos.CuantosAsync();
            // If counting throws, neither line runs and the badge keeps its previous state.
            MarcaAvisos.Visibility = cuantos > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The badge has room for about two characters, so anything above nine shows as "9+".
            NumeroAvisos.Text = cuantos > 9 ? "9+" : cuantos.ToString();
        }
        catch
        {
            // El contador es un adorno, no va a estropear la pantalla por no saberlo.
        }
    }

    private static string SaludoDelDia()
    {
        int hora = DateTime.Now.Hour;
        // Hours 0–5 and 20–23 both say good night; 6–11 is morning and 12–19 afternoon.
        if (hora < 6) return "Buenas noches,";
        if (hora < 12) return "Buenos días,";
        if (hora < 20) return "Buenas tardes,";
        return "Buenas noches,";
    }

    private static string HaceCuanto(DateTime cuando)
    {
        TimeSpan t = DateTime.Now - cuando;
        // The returned text truncates rather than rounds. For example, 90 minutes gives "hace 1
        // horas" and 47 hours gives "hace 1 días".
        if (t.TotalMinutes < 1) return "hace un momento";
        if (t.TotalMinutes < 60) return $"hace {(int)t.TotalMinutes} minutos";
        if (t.TotalHours < 24) return $"hace {(int)t.TotalHours} horas";
        return $"hace {(int)t.TotalDays} días";
    }

    /// <summary>Se espera a que pare de teclear y entonces se busca solo.</summary>
    private DispatcherTimer? _relojBusqueda;
    /// <summary>Con dos letras o más, la búsqueda se abre sola tras una pausa corta al escribir.</summary>
    private void AlEscribirBusqueda(object remitente, TextChangedEventArgs e)
    {
        // The placeholder checks the raw text, so a box holding only spaces hides it even though
        // no search is started.
        MarcadorBuscar.Visibility = Buscar.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _relojBusqueda?.Stop();
        // Text with fewer than two non-blank characters starts no timer. A timer that was already
        // pending has been stopped above, so deleting down to one letter cancels the search.
        if (Buscar.Text.Trim().Length < 2) return;
        _relojBusqueda = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
        // The tick stops its own timer before opening, so the search opens once per pause rather
        // than every 550 ms. Each keystroke stops the previous timer and builds a new one, so only
        // the last pause counts.
        _relojBusqueda.Tick += (_, _) => { _relojBusqueda.Stop(); AbrirBusqueda(); };
        _relojBusqueda.Start();
    }

    private void AlTeclearBusqueda(object remitente, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _relojBusqueda?.Stop();
        AbrirBusqueda();
        e.Handled = true;
    }

    private void AlPulsarBuscar(object remitente, RoutedEventArgs e)
    {
        _relojBusqueda?.Stop();
        AbrirBusqueda();
    }

    /// <summary>Abre la pantalla de búsqueda con lo escrito y vacía la caja; si no hay nada escrito
    /// solo le da el foco a la caja.</summary>
    private void AbrirBusqueda()
    {
        string consulta = Buscar.Text.Trim();
        // With nothing typed, pressing search just puts the caret in the box instead of opening an
        // empty search.
        if (consulta.Length == 0) { Buscar.Focus(); return; }
        // Clearing the text fires TextChanged again. With an empty box that handler stops the
        // timer and returns without searching.
        Buscar.Text = "";
        Navegador.Ir(new PantallaBusqueda(TipoContenido.Peliculas, consulta, true));
    }

    /// <summary>La rueda del ratón mueve la tira de categorías de lado en vez de la pantalla.</summary>
    private void AlRodarSobreCategorias(object remitente, MouseWheelEventArgs e)
    {
        // Delta is usually ±120 per notch, so one notch moves the strip 96 pixels. Scrolling down
        // (negative Delta) moves it to the right.
        TiraScroll.ScrollToHorizontalOffset(TiraScroll.HorizontalOffset - e.Delta * 0.8);
        // The event is marked handled so the outer screen does not also scroll vertically.
        e.Handled = true;
    }

    /// <summary>Una pastilla por categoría, las de películas y las de series intercaladas, sin
    /// repetir nombres y hasta 24 como mucho.</summary>
    private void PonerCategorias(Sesion sesion)
    {
        TiraCategorias.Children.Clear();
        var puestas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Agregar(Categoria categoria, TipoContenido tipo)
        {
            string nombre = categoria.Nombre.Trim();
            // Names are compared without case after trimming. "Drama" as a film category and
            // "drama" as a series category produce a single pill, pointing at whichever list came
            // first in the interleaving.
            if (TiraCategorias.Children.Count >= 24 || nombre.Length == 0 || !puestas.Add(nombre)) return;
            // A name already added to the set still counts as used even when it is hidden here. A
            // later duplicate of it stays out as well.
            if (Adultos.Activo && Adultos.EsCategoria(nombre)) return;
            TiraCategorias.Children.Add(Recuadro(nombre, tipo, categoria.Id));
        }

        var pelis = sesion.Catalogo.CategoriasPeliculas;
        var series = sesion.Catalogo.CategoriasSeries;
        // Films and series alternate by index, so one long list cannot fill the strip on its own.
        // For example, with 3 film and 10 series categories, the first six pills alternate, then
        // only series follow.
        for (int i = 0; i < Math.Max(pelis.Count, series.Count); i++)
        {
            if (i < pelis.Count) Agregar(pelis[i], TipoContenido.Peliculas);
            if (i < series.Count) Agregar(series[i], TipoContenido.Series);
            if (TiraCategorias.Children.Count >= 24) break;
        }
    }

    /// <summary>Una pastilla que al señalarla se enciende y al pulsarla abre la rejilla de su
    /// categoría.</summary>
    private static Border Recuadro(string nombre, TipoContenido tipo, string id)
    {
        var apagada = new Media.SolidColorBrush(Media.Color.FromArgb(0xB8, 0x14, 0x16, 0x1E));
        var encima = new Media.SolidColorBrush(Media.Color.FromArgb(0xE0, 0x2A, 0x2F, 0x3A));
        var texto = new TextBlock
        {
            Text = nombre,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0xC8, 0xCC, 0xD2)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 230,
        };
        var pastilla = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(26, 0, 26, 0),
            Margin = new Thickness(0, 0, 10, 0),
            Background = apagada,
            BorderBrush = new Media.SolidColorBrush(Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = nombre,
            Child = texto,
        };
        pastilla.MouseEnter += (_, _) => { pastilla.Background = encima; texto.Foreground = Media.Brushes.White; };
        // A new brush is built on leave to restore the original grey, because a shared brush is
        // not kept for the text colour.
        pastilla.MouseLeave += (_, _) => { pastilla.Background = apagada; texto.Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(0xC8, 0xCC, 0xD2)); };
        pastilla.MouseLeftButtonUp += (_, _) => Navegador.Ir(new PantallaRejilla(tipo, id));
        return pastilla;
    }

    /// <summary>El chip lleva la inicial y el color del perfil que entró, el mismo del avatar, para
    /// que de un vistazo se sepa en qué perfil se está.</summary>
    private void PonerChipPerfil()
    {
        PerfilGuardado? perfil = Sesion.Actual?.Perfil;
        if (perfil is null) return;

        string nombre = perfil.Nombre.Trim();
        // An empty name still gets a visible "?" initial in the chip.
        string inicial = nombre.Length > 0 ? nombre[..1].ToUpperInvariant() : "?";
        // The colour is looked up with the same index as the avatar, so the chip and the avatar
        // match.
        var fondo = new Media.SolidColorBrush(AvatarPerfil.Colores[AvatarPerfil.ColorDe(perfil.NubeAvatar)]);

        InicialChip.Text = inicial;
        NombreChip.Text = nombre;
        AvatarChip.Background = fondo;

        InicialMenu.Text = inicial;
        NombreMenu.Text = nombre;
        AvatarMenu.Background = fondo;
    }

    private void AlPulsarMenuPerfil(object remitente, RoutedEventArgs e)
    {
        MenuPerfil.IsOpen = !MenuPerfil.IsOpen;
    }

    private void AlPulsarCambiarPerfil(object remitente, RoutedEventArgs e)
    {
        MenuPerfil.IsOpen = false;
        Navegador.Ir(new PantallaUsuarios(false));
    }

    private void AlPulsarAyuda(object remitente, RoutedEventArgs e)
    {
        MenuPerfil.IsOpen = false;
        Navegador.Ir(new PantallaAyuda());
    }

    /// <summary>Cierra la aplicación desde el menú del perfil, tras confirmarlo, para que no se vaya
    /// nadie sin querer.</summary>
    private void AlPulsarSalirApp(object remitente, RoutedEventArgs e)
    {
        MenuPerfil.IsOpen = false;
        if (MessageBox.Show("¿Salir de ALL TV?", "ALL TV", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Application.Current.Shutdown();
    }

    private void AlPulsarLupa(object remitente, RoutedEventArgs e)
    {
        // Hiding the row does not clear what was typed; reopening shows the same text.
        bool mostrar = FilaBuscar.Visibility != Visibility.Visible;
        FilaBuscar.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        if (mostrar) Buscar.Focus();
    }

    private void AlMenuLive(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaEpg());

    private void AlMenuPeliculas(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaRejilla(TipoContenido.Peliculas, ""));
    private void AlMenuSeries(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaRejilla(TipoContenido.Series, ""));

    private void AlPulsarLive(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaEpg());
    private void AlPulsarPeliculas(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaRejilla(TipoContenido.Peliculas, ""));
    private void AlPulsarSeries(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaRejilla(TipoContenido.Series, ""));

    /// <summary>Recargar la lista a mano: vuelve a bajar todo el catálogo y avisa, que si no, parece
    /// que el botón no ha hecho nada.</summary>
    private async void AlPulsarActualizarArriba(object remitente, RoutedEventArgs e)
    {
        // The flag blocks a second download while one is awaiting. It is set only after the
        // confirmation, so several dialogs can still be opened one after another before either
        // starts.
        if (_descargando) return;
        Sesion? sesion = Sesion.Actual;
        if (sesion is null) return;
        if (MessageBox.Show("¿Volver a bajar todo el catálogo?", "Actualizar catálogo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _descargando = true;
        try
        {
            bool ok = await sesion.DescargarCatalogoAsync();
            // The screen is repainted even when the download fails, so the tooltip and dot reflect
            // whatever date the session now holds.
            Refrescar();
            Navegador.Aviso(ok ? "Agregado." : "No se pudo conectar con el servidor");
        }
        finally
        {
            // The flag is cleared in finally so that an exception from the download does not leave
            // the button dead for the rest of the screen's life.
            _descargando = false;
        }
    }

    private void AlPulsarNotificaciones(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaNotificaciones());

    /// <summary>Lo que va bajándose y lo ya bajado, en su propia pantalla.</summary>
    private void AlPulsarDescargas(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaDescargas());

    private void AlPulsarRadio(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaRadio());

    private void AlPulsarPerfil(object remitente, RoutedEventArgs e) { MenuPerfil.IsOpen = false; Navegador.Ir(new PantallaPerfil()); }

    private void AlPulsarSalir(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaUsuarios(false));

    private void AlPulsarAjustes(object remitente, RoutedEventArgs e) { MenuPerfil.IsOpen = false; Navegador.Ir(new PantallaAjustes()); }

    private void AlPulsarEpg(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaEpg());

    private void AlPulsarMosaico(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaMosaico());

    private void AlPulsarCatchUp(object remitente, MouseButtonEventArgs e) => Navegador.Ir(new PantallaCatchUp());
}
