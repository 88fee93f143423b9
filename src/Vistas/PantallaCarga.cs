/*
 * Shows the profile's avatar and name while Sesion.AbrirAsync opens it, writing each progress step
 * into the text under the name. On success it starts a cloud download without awaiting it and
 * replaces itself with the screen it was given, or the home screen. On failure it states the
 * reason and offers retry or edit-profile, plus the profile list. After an edit, AlVolver rereads
 * the profile and repaints, and the next Loaded runs Abrir again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Mientras entra un perfil: su avatar, su nombre y por dónde va. Si no puede, dice por qué.</summary>
public sealed class PantallaCarga : UserControl, IPantallaQueVuelve
{
    private PerfilGuardado _perfil;
    /// <summary>
    /// Screen to show once the session opens; null means the home screen.
    /// </summary>
    private readonly UserControl? _despues;
    private readonly StackPanel _centro = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _paso = Piezas.Texto("", 17, Piezas.Tenue);
    private readonly ProgressBar _barra = new() { IsIndeterminate = true, Height = 4, Width = 260, Margin = new Thickness(0, 18, 0, 0), BorderThickness = new Thickness(0) };
    private readonly StackPanel _botones = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) };

    public PantallaCarga(PerfilGuardado perfil, UserControl? despues = null)
    {
        _perfil = perfil;
        _despues = despues;
        _paso.HorizontalAlignment = HorizontalAlignment.Center;
        _paso.TextAlignment = TextAlignment.Center;
        _barra.Foreground = (Brush)Application.Current.FindResource("Naranja");
        _barra.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
        Content = _centro;
        Pintar();
        Loaded += async (_, _) => await Abrir();
    }

    private void Pintar()
    {
        _centro.Children.Clear();
        // A blank profile name falls back to the account's user name for both the avatar and the
        // title.
        var nombre = _perfil.Nombre.Trim().Length > 0 ? _perfil.Nombre : _perfil.Datos.Usuario;
        _centro.Children.Add(AvatarPerfil.Crear(_perfil.NubeAvatar, nombre, 120));
        var titulo = Piezas.Texto(nombre, 24);
        titulo.HorizontalAlignment = HorizontalAlignment.Center;
        titulo.Margin = new Thickness(0, 16, 0, 10);
        _centro.Children.Add(titulo);
        _centro.Children.Add(_paso);
        _centro.Children.Add(_barra);
        _centro.Children.Add(_botones);
    }

    /// <summary>De vuelta de editar el perfil: se lee otra vez (Loaded lo vuelve a intentar).</summary>
    public void AlVolver()
    {
        var editado = Almacen.Perfiles().FirstOrDefault(p => p.Id == _perfil.Id);
        // The profile no longer exists after editing, so there is nothing to open and the profile
        // list replaces this screen.
        if (editado == null) { Navegador.Reemplazar(new PantallaUsuarios(esElInicio: true)); return; }
        _perfil = editado;
        Pintar();
    }

    private async Task Abrir()
    {
        // Retry calls Abrir again on the same screen, so the old buttons must go first or they
        // would pile up.
        _botones.Children.Clear();
        _barra.Visibility = Visibility.Visible;
        var estado = await Sesion.AbrirAsync(_perfil, paso => _paso.Text = paso);
        _barra.Visibility = Visibility.Collapsed;
        if (estado == EstadoSesion.Abierta)
        {
            // Lo que cambió en otros aparatos llega detrás, sin hacer esperar.
            _ = Nube.BajarAsync(_perfil);
            Navegador.Reemplazar(_despues ?? new PantallaInicio());
            return;
        }
        // Built before the branch and added last, so "Perfiles" follows the main action in both
        // failure cases.
        var perfiles = Piezas.Boton("Perfiles", () => Navegador.Reemplazar(new PantallaUsuarios(esElInicio: true)));
        if (estado == EstadoSesion.SinConexion)
        {
            _paso.Text = "No se pudo conectar con el servidor.";
            _botones.Children.Add(Piezas.Boton("Reintentar", () => _ = Abrir(), principal: true));
        }
        else
        {
            // Every state other than Abierta, SinConexion and Caducada is reported as the server
            // rejecting the user or password.
            _paso.Text = estado == EstadoSesion.Caducada
                ? "La cuenta de este perfil ha caducado."
                : "El servidor no acepta el usuario o la contraseña de este perfil.";
            _botones.Children.Add(Piezas.Boton("Editar perfil", () => Navegador.Ir(new PantallaEditarPerfil(_perfil)), principal: true));
        }
        _botones.Children.Add(perfiles);
    }
}
