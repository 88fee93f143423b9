/*
 * Shows the saved profiles as clickable cards, newest use first, each with edit and delete
 * buttons, over a rotating background taken from the most recently used profile. Once loaded, it
 * starts that background and then asks the cloud for the members of each distinct code held by
 * linked profiles. Profiles deleted on other devices are removed locally, and new names or avatars
 * are copied in before the cards are redrawn. Entering a profile records when it was used, marks
 * it for automatic entry, closes the session and swaps this screen for the loading screen.
 * Refrescar rebuilds every card from the store on construction, on return through AlVolver, and
 * after any change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

public partial class PantallaUsuarios : UserControl, IPantallaQueVuelve
{
    /// <summary>
    /// Colour for names at rest; hovering a card turns its name white, and leaving restores this
    /// colour.
    /// </summary>
    private static readonly Brush NombreTenue = new SolidColorBrush(Color.FromRgb(200, 204, 212));
    private static readonly Brush Gris = new SolidColorBrush(Color.FromRgb(138, 143, 152));

    public PantallaUsuarios(bool esElInicio = false)
    {
        InitializeComponent();
        // When this is the start screen, the usual header is replaced by the start header and the
        // version label is shown.
        if (esElInicio)
        {
            Cabecera.Visibility = Visibility.Collapsed;
            CabeceraInicio.Visibility = Visibility.Visible;
            Version.Visibility = Visibility.Visible;
        }
        // The cards are built before Loaded, so the local list is visible before any cloud request
        // starts.
        Refrescar();
        Loaded += async (_, _) =>
        {
            // PonerFondo is async void and is not awaited, so the cloud sync below starts without
            // waiting for the background images.
            PonerFondo();
            await TraerCambiosDeLaNube();
        };
    }

    // Al entrar se miran los miembros de la nube de cada código (nombre, avatar y
    // borrados) y, si hay algo distinto, se refresca.
    private async Task TraerCambiosDeLaNube()
    {
        var seCambio = false;
        // Only profiles with both a member id and a code take part, and codes are compared after
        // normalising. Two profiles whose codes normalise to the same value lead to a single
        // MiembrosAsync call.
        foreach (var codigo in Almacen.Perfiles()
            .Where(p => p.NubeMiembro.Length > 0 && p.Datos.Codigo.Length > 0)
            .Select(p => Nube.Normalizar(p.Datos.Codigo)).Distinct().ToList())
        {
            var miembros = await Nube.MiembrosAsync(codigo);
            // A failed or empty reply skips this code, leaving its profiles exactly as they were.
            if (!miembros.Ok || miembros.Valor == null) { continue; }
            foreach (var local in Almacen.Perfiles()
                .Where(p => Nube.Normalizar(p.Datos.Codigo) == codigo && p.NubeMiembro.Length > 0).ToList())
            {
                var de = miembros.Valor.FirstOrDefault(x => x.Id == local.NubeMiembro);
                if (de == null) { continue; }                 // no figura en la nube: se deja como está
                // A member marked deleted is removed locally unless it is the profile of the
                // current session, which is kept.
                if (de.Borrado && Sesion.Actual?.Perfil.Id != local.Id)
                {
                    Almacen.BorrarPerfil(local.Id);           // borrado en otro aparato (no el que está dentro)
                    seCambio = true;
                    continue;
                }
                // This reaches a deleted member only when it is the active profile; that profile
                // and any member with a blank name are left unchanged.
                if (de.Borrado || de.Nombre.Length == 0) { continue; }
                if (de.Nombre != local.Nombre || de.Avatar != local.NubeAvatar)
                {
                    // The change is written into a fresh read of the whole list, which
                    // GuardarPerfiles then stores in one go. The name goes into both Nombre and
                    // Datos.Nombre.
                    var todos = Almacen.Perfiles();
                    var p = todos.First(x => x.Id == local.Id);
                    p.Nombre = de.Nombre; p.Datos.Nombre = de.Nombre; p.NubeAvatar = de.Avatar;
                    Almacen.GuardarPerfiles(todos);
                    seCambio = true;
                }
            }
        }
        // The screen is redrawn once, after all codes have been checked, and only if something
        // changed.
        if (seCambio) { Refrescar(); }
    }

    /// <summary>
    /// Every error is swallowed here, so any failure simply leaves the screen without a rotating
    /// background.
    /// </summary>
    private async void PonerFondo()
    {
        try
        {
            var perfil = Almacen.Perfiles().OrderByDescending(p => p.UltimoUso).FirstOrDefault();
            if (perfil == null) { return; }
            // The background list is read on a worker thread, so loading it does not block the
            // interface.
            var fondos = await Task.Run(() => Almacen.Fondos(perfil.Id));
            if (fondos.Count == 0) { return; }
            var azar = new Random();
            // Random sort keys shuffle the images, so the rotation starts in a different order on
            // each visit.
            var laminas = fondos.OrderBy(_ => azar.Next())
                .Select(f => new FondoRotatorio.Lamina(f.Imagen, f.Titulo, f.Linea)).ToList();
            Fondo.Arrancar(laminas);
        }
        catch { }
    }

    public void AlVolver() => Refrescar();

    private void Refrescar()
    {
        var perfiles = Almacen.Perfiles().OrderByDescending(p => p.UltimoUso).ToList();
        Tarjetas.Children.Clear();
        foreach (var perfil in perfiles) { Tarjetas.Children.Add(Tarjeta(perfil)); }
        // Exactly one of the empty-list message and the question is visible at a time.
        SinUsuarios.Visibility = perfiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Pregunta.Visibility = perfiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private UIElement Tarjeta(PerfilGuardado perfil)
    {
        // A profile with a blank name is labelled with its user name, both under the avatar and in
        // the avatar itself.
        var nombre = string.IsNullOrWhiteSpace(perfil.Nombre) ? perfil.Datos.Usuario : perfil.Nombre;
        var cuadro = AvatarPerfil.Crear(perfil.NubeAvatar, nombre, 140);
        cuadro.BorderThickness = new Thickness(3);

        var etiqueta = new TextBlock
        {
            Text = nombre, FontSize = 17, Foreground = NombreTenue,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170,
            Margin = new Thickness(0, 12, 0, 0),
        };

        var entrar = new StackPanel
        {
            Cursor = Cursors.Hand, Background = Brushes.Transparent,
        };
        entrar.Children.Add(cuadro);
        entrar.Children.Add(etiqueta);

        // Al pasar el ratón crece un poco, y el aro y el nombre se vuelven blancos
        var crecer = new ScaleTransform(1, 1);
        cuadro.RenderTransform = crecer;
        // Scaling around the centre (0.5, 0.5) makes the avatar grow evenly on all sides instead
        // of from its top-left corner.
        cuadro.RenderTransformOrigin = new Point(0.5, 0.5);
        // Both axes share one 160 ms ease-out animation. Hovering targets 1.08 and leaving targets
        // 1. A new BeginAnimation call takes over from the current value, so a quick
        // enter-and-leave does not jump.
        void Animar(double hasta)
        {
            var f = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var anim = new System.Windows.Media.Animation.DoubleAnimation(hasta, TimeSpan.FromMilliseconds(160)) { EasingFunction = f };
            crecer.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            crecer.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
        entrar.MouseEnter += (_, _) =>
        {
            cuadro.BorderBrush = Brushes.White;
            etiqueta.Foreground = Brushes.White;
            Animar(1.08);
        };
        entrar.MouseLeave += (_, _) =>
        {
            cuadro.BorderBrush = Brushes.Transparent;
            etiqueta.Foreground = NombreTenue;
            Animar(1);
        };
        // Only the id is captured here; Entrar looks the profile up again when the card is
        // clicked.
        entrar.MouseLeftButtonUp += (_, _) => Entrar(perfil.Id);

        // A smaller grey line shows the user name, and its tooltip also shows the host.
        var donde = new TextBlock
        {
            Text = perfil.Datos.Usuario, FontSize = 12.5, Foreground = Gris,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170,
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = perfil.Datos.Host + "  ·  " + perfil.Datos.Usuario,
        };

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        botones.Children.Add(BotonChico("IcPencilRuler", Brushes.White,
            "Cambiar nombre, avatar, usuario, contraseña o portal", () => Editar(perfil.Id)));
        botones.Children.Add(BotonChico("IcTrash", (Brush)FindResource("Rojo"),
            "Borrar perfil", () => Borrar(perfil.Id)));

        // The card is 176 wide, just wider than the 170 maximum of its text lines, which are cut
        // with an ellipsis beyond that.
        var tarjeta = new StackPanel { Margin = new Thickness(18, 12, 18, 12), Width = 176 };
        tarjeta.Children.Add(entrar);
        tarjeta.Children.Add(donde);
        tarjeta.Children.Add(botones);
        return tarjeta;
    }

    // Debajo del avatar: editar y borrar, pequeños para no robar protagonismo
    private Button BotonChico(string icono, Brush color, string ayuda, Action alPulsar)
    {
        // The background is white at alpha 20 out of 255, a faint tint behind the coloured icon.
        var b = new Button
        {
            Style = (Style)FindResource("BotonPlano"),
            Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            Width = 42, Height = 42, Margin = new Thickness(5, 0, 5, 0),
            ToolTip = ayuda,
            Content = new Icono { Clave = icono, Width = 20, Height = 20, Color = color },
        };
        b.Click += (_, _) => alPulsar();
        return b;
    }

    private void AlPulsarAtras(object remitente, RoutedEventArgs e) => Navegador.Atras();

    private void AlPulsarCerrarSesion(object remitente, RoutedEventArgs e)
    {
        var r = MessageBox.Show("¿Cerrar sesión?\n\nVolverás a la pantalla de entrada. Tus perfiles guardados no se borran.",
            "ALL TV", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) { return; }
        // The session is closed before the sign-in screen is shown; saved profiles stay in the
        // store.
        Sesion.Cerrar();
        Navegador.Reemplazar(new PantallaEntrada());
    }

    private void AlPulsarOpciones(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaOpciones());

    /// <summary>
    /// Passing null rather than a saved profile, as Editar does, opens the editor for a new
    /// profile.
    /// </summary>
    private void AlPulsarNuevo(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaEditarPerfil(null));

    private void AlPulsarNuevoConCodigo(object remitente, RoutedEventArgs e) =>
        Navegador.Ir(new PantallaPerfilCodigo());

    private void Editar(string id)
    {
        // The profile is looked up again by id, so a card whose profile no longer exists does
        // nothing.
        var perfil = Almacen.Perfiles().FirstOrDefault(p => p.Id == id);
        if (perfil == null) { return; }
        Navegador.Ir(new PantallaEditarPerfil(perfil));
    }

    private void Entrar(string id)
    {
        var perfil = Almacen.Perfiles().FirstOrDefault(p => p.Id == id);
        if (perfil == null) { return; }

        // Quién usó el equipo por última vez (para ordenar)
        perfil.UltimoUso = DateTime.Now;
        // The new time is saved into a fresh read of the full list, which is then stored whole;
        // this is the value Refrescar sorts by.
        var todos = Almacen.Perfiles();
        var uno = todos.FirstOrDefault(p => p.Id == id);
        if (uno != null) { uno.UltimoUso = perfil.UltimoUso; }
        Almacen.GuardarPerfiles(todos);

        Almacen.Ajustes.EntrarSolo = true;            // desde aquí, las próximas veces entra solo a él
        Almacen.Ajustes.PerfilActivo = perfil.Id;
        Almacen.GuardarAjustes();
        // Any open session is closed, and the loading screen replaces this one with the chosen
        // profile.
        Sesion.Cerrar();
        Navegador.Reemplazar(new PantallaCarga(perfil, null));
    }

    private void Borrar(string id)
    {
        var perfil = Almacen.Perfiles().FirstOrDefault(p => p.Id == id);
        if (perfil == null) { return; }
        // Si el perfil está en la nube, ofrecer borrarlo también allí
        // (sale de la lista de todos los aparatos).
        if (perfil.NubeMiembro.Length > 0 && perfil.Datos.Codigo.Length > 0)
        {
            // Yes deletes the profile everywhere, No deletes it only here, and Cancel leaves it
            // untouched.
            var con = MessageBox.Show(
                "¿Borrar \"" + perfil.Nombre + "\" también de tus otros aparatos?" + Environment.NewLine + Environment.NewLine +
                "Sí: se borra en todos, con sus favoritos y avances." + Environment.NewLine +
                "No: sólo se quita de esta computadora.",
                "ALL TV", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (con == MessageBoxResult.Cancel) { return; }
            // The cloud deletion is started but not awaited, so the local deletion below goes
            // ahead whatever its outcome.
            if (con == MessageBoxResult.Yes) { _ = Nube.BorrarMiembroAsync(perfil.Datos.Codigo, perfil.NubeMiembro); }
        }
        else if (MessageBox.Show("¿Borrar \"" + perfil.Nombre + "\"?", "ALL TV",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
        // This line is reached after Yes or No for a cloud profile, or after Yes for a local one,
        // and the cards are then redrawn.
        Almacen.BorrarPerfil(id);
        Refrescar();
    }
}
