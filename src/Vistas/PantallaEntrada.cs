/*
 * Login form for a portal, user and password. Entrar checks the account through
 * VLiveTv.CuentaAsync and maps the answer with Sesion.Estado. On a rejected, expired or
 * unreachable account it writes the reason below the button and stops. Otherwise it reuses the
 * stored profile with the same portal and user, or adds one, saves the list, marks it active and
 * replaces this screen with PantallaCarga. PonerPortales can add buttons that fill the portal
 * field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Entrar con un portal Xtream, usuario y contraseña. Primero se comprueba la cuenta; sólo si
/// entra se guarda el perfil y se pasa a cargarlo.
/// </summary>
public sealed class PantallaEntrada : UserControl
{
    private readonly Campo _portal;
    private readonly Campo _usuario;
    private readonly Campo _clave;
    private readonly WrapPanel _portales = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock _estado = Piezas.Texto("", 15, (Brush)Application.Current.FindResource("Rojo"));
    private readonly Button _entrar;

    public PantallaEntrada()
    {
        var raiz = Piezas.Pantalla("Entrar", "IcOutlinePerson", out var cabecera);
        var columna = Piezas.Columna(raiz, 460);
        columna.Children.Add(_portales);
        _portal = Piezas.Campo(columna, "Portal", "IcLoginDns", "http://servidor:puerto");
        _usuario = Piezas.Campo(columna, "Usuario", "IcLoginPerson", "Usuario");
        _clave = Piezas.Campo(columna, "Contraseña", "IcLoginLock", "Contraseña", esClave: true);
        _entrar = Piezas.Boton("ENTRAR", Entrar, principal: true);
        _entrar.Margin = new Thickness(0, 8, 0, 0);
        columna.Children.Add(_entrar);
        _estado.Margin = new Thickness(0, 14, 0, 0);
        columna.Children.Add(_estado);
        var codigo = Piezas.Boton("Entrar con código de activación", () => Navegador.Ir(new PantallaPerfilCodigo()));
        codigo.Margin = new Thickness(0, 24, 0, 0);
        columna.Children.Add(codigo);
        // Con perfiles guardados, atrás y este botón vuelven a ellos.
        if (Almacen.Perfiles().Count > 0)
        {
            ((Button)cabecera.Children[0]).Click += (_, _) => VerPerfiles();
            var perfiles = Piezas.Boton("Mis perfiles", VerPerfiles);
            perfiles.Margin = new Thickness(0, 12, 0, 0);
            columna.Children.Add(perfiles);
        }
        Content = raiz;
        Loaded += async (_, _) => await PonerPortales();
    }

    private static void VerPerfiles() => Navegador.Reemplazar(new PantallaUsuarios(esElInicio: true));

    /// <summary>Si el panel tiene su lista de portales activa, se ofrecen para no escribirlos.</summary>
    private async Task PonerPortales()
    {
        var detalles = await PanelApi.DetallesAsync();
        _portales.Children.Clear();
        // This pattern is false both for null details and for an inactive list, and either way no
        // shortcut buttons appear.
        if (detalles is not { ListaDnsActiva: true }) return;
        foreach (var dns in detalles.Portales.Where(p => p.Url.Length > 0))
        {
            // Entries with an empty URL were filtered out; an empty title shows the URL instead. A
            // click only fills the portal field.
            var boton = Piezas.Boton(dns.Titulo.Length > 0 ? dns.Titulo : dns.Url, () => _portal.Texto = dns.Url);
            boton.Margin = new Thickness(0, 0, 10, 10);
            _portales.Children.Add(boton);
        }
    }

    private async void Entrar()
    {
        // The password is not trimmed, unlike portal and user, so its spaces count.
        string portal = _portal.Texto.Trim(), usuario = _usuario.Texto.Trim(), clave = _clave.Texto;
        if (portal.Length == 0 || usuario.Length == 0 || clave.Length == 0)
        {
            Navegador.Aviso("Escribe el portal, el usuario y la contraseña");
            return;
        }
        // The finally re-enables the button on every path, including the early returns in the
        // switch and any exception.
        _entrar.IsEnabled = false;
        _estado.Text = "";
        try
        {
            var datos = Perfil.DesdeUrl(portal, usuario, clave);
            var cuenta = await new VLiveTv(datos).CuentaAsync();
            // Only these three states stop here; any other state falls through to saving the
            // profile.
            switch (Sesion.Estado(cuenta))
            {
                case EstadoSesion.Rechazada: _estado.Text = "El portal no acepta ese usuario y contraseña."; return;
                case EstadoSesion.Caducada: _estado.Text = "La cuenta ha caducado. Renuévala con tu proveedor."; return;
                case EstadoSesion.SinConexion: _estado.Text = "No se pudo conectar con el portal. Revisa la dirección y tu conexión."; return;
            }
            datos.Nombre = usuario;
            var todos = Almacen.Perfiles();
            // Un portal y usuario ya guardados entran con su perfil, con la contraseña de ahora.
            var perfil = todos.FirstOrDefault(p => p.Datos.UrlBase == datos.UrlBase && p.Datos.Usuario == usuario);
            if (perfil == null)
            {
                perfil = new PerfilGuardado { Id = Guid.NewGuid().ToString("N"), Nombre = usuario, Datos = datos };
                todos.Add(perfil);
            }
            // An existing profile keeps its other data; only the password and last-use time
            // change.
            perfil.Datos.Clave = clave;
            perfil.UltimoUso = DateTime.Now;
            Almacen.GuardarPerfiles(todos);
            Almacen.Ajustes.PerfilActivo = perfil.Id;
            Almacen.GuardarAjustes();
            Navegador.Reemplazar(new PantallaCarga(perfil));
        }
        finally { _entrar.IsEnabled = true; }
    }
}
