/*
 * Edits a stored profile or, when given null, creates one. It shows a name field and a row of
 * avatar choices, plus portal, user and password fields filled from the profile unless its login
 * type is "codigo". Guardar checks the fields, reloads the whole profile list, updates or adds the
 * entry and saves the list. It then updates the open session's copy if it is the same profile,
 * sends name and avatar to the cloud when the profile is linked, and goes back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Crear o cambiar un perfil: nombre, avatar y, si no es de código, portal, usuario y contraseña.</summary>
public sealed class PantallaEditarPerfil : UserControl
{
    /// <summary>
    /// Profile as received; null means a new one. Guardar finds it again by Id in a freshly loaded
    /// list and writes there, not to this instance.
    /// </summary>
    private readonly PerfilGuardado? _perfil;
    private readonly Campo _nombre;
    /// <summary>
    /// Null for code-login profiles, so Guardar uses _portal != null to decide whether credentials
    /// were edited.
    /// </summary>
    private readonly Campo? _portal, _usuario, _clave;
    private readonly Button _guardar;
    private readonly WrapPanel _avatares = new() { Margin = new Thickness(0, 6, 0, 18) };
    /// <summary>
    /// Chosen avatar index, starting from the profile's NubeAvatar or 0.
    /// </summary>
    private int _avatar;

    public PantallaEditarPerfil(PerfilGuardado? perfil)
    {
        _perfil = perfil;
        _avatar = perfil?.NubeAvatar ?? 0;
        var raiz = Piezas.Pantalla(perfil == null ? "Nuevo perfil" : "Editar perfil", "IcPencilRuler", out _);
        var columna = Piezas.Columna(raiz, 460);
        _nombre = Piezas.Campo(columna, "Nombre", "IcLoginPerson", "Cómo se llama este perfil");
        _nombre.Texto = perfil?.Nombre ?? "";
        columna.Children.Add(Piezas.Texto("Avatar", 14, Piezas.Tenue));
        columna.Children.Add(_avatares);
        PintarAvatares();
        // Also true for a new profile, because null?.Datos.TipoLogin is null and differs from
        // "codigo"; so the else branch runs only with a non-null profile.
        if (perfil?.Datos.TipoLogin != "codigo")
        {
            _portal = Piezas.Campo(columna, "Portal", "IcLoginDns", "http://servidor:puerto");
            _usuario = Piezas.Campo(columna, "Usuario", "IcLoginPerson", "Usuario");
            _clave = Piezas.Campo(columna, "Contraseña", "IcLoginLock", "Contraseña", esClave: true);
            if (perfil != null)
            {
                _portal.Texto = perfil.Datos.UrlBase.TrimEnd('/');
                _usuario.Texto = perfil.Datos.Usuario;
                _clave.Texto = perfil.Datos.Clave;
            }
        }
        else columna.Children.Add(Piezas.Texto("Este perfil entra con el código " + perfil.Datos.Codigo + ".", 14, Piezas.Gris));
        _guardar = Piezas.Boton("GUARDAR", Guardar, principal: true);
        _guardar.Margin = new Thickness(0, 8, 0, 0);
        columna.Children.Add(_guardar);
        Content = raiz;
    }

    private void PintarAvatares()
    {
        _avatares.Children.Clear();
        for (int i = 0; i < AvatarPerfil.Colores.Length; i++)
        {
            int cual = i;
            // Circles are drawn with the name text as it stands at this repaint; typing alone does
            // not redraw them.
            var circulo = AvatarPerfil.Crear(i, _nombre.Texto, 48);
            circulo.BorderThickness = new Thickness(3);
            // ColorDe turns the stored avatar into a color index, and the circle with that index
            // gets the white border; a click stores the raw index i and repaints every circle.
            circulo.BorderBrush = i == AvatarPerfil.ColorDe(_avatar) ? Brushes.White : Brushes.Transparent;
            circulo.Margin = new Thickness(0, 0, 10, 10);
            circulo.Cursor = Cursors.Hand;
            circulo.MouseLeftButtonUp += (_, _) => { _avatar = cual; PintarAvatares(); };
            _avatares.Children.Add(circulo);
        }
    }

    private async void Guardar()
    {
        string nombre = _nombre.Texto.Trim();
        if (nombre.Length == 0) { Navegador.Aviso("Escribe un nombre para el perfil"); return; }
        if (_portal != null && (_portal.Texto.Trim().Length == 0 || _usuario!.Texto.Trim().Length == 0 || _clave!.Texto.Length == 0))
        {
            Navegador.Aviso("Escribe el portal, el usuario y la contraseña");
            return;
        }

        // Se lee todo otra vez y se guarda entero, como en la lista de perfiles.
        var todos = Almacen.Perfiles();
        var perfil = todos.FirstOrDefault(p => p.Id == _perfil?.Id);
        // No stored profile has the Id, so a new one with a fresh Guid Id and the current time is
        // added to the list that is saved below.
        if (perfil == null)
        {
            perfil = new PerfilGuardado { Id = Guid.NewGuid().ToString("N"), UltimoUso = DateTime.Now };
            todos.Add(perfil);
        }
        perfil.Nombre = nombre;
        perfil.NubeAvatar = _avatar;
        if (_portal != null)
        {
            var datos = Perfil.DesdeUrl(_portal.Texto, _usuario!.Texto.Trim(), _clave!.Texto);
            // Otro portal u otro usuario: las listas guardadas eran del de antes; la próxima entrada las baja.
            if (_perfil != null && (datos.UrlBase != perfil.Datos.UrlBase || datos.Usuario != perfil.Datos.Usuario))
            {
                // The stored catalog for this Id is replaced with an empty Catalogo before
                // preloading.
                Almacen.GuardarCatalogo(perfil.Id, new Catalogo());
                Almacen.PrecargarCatalogo(perfil.Id);
            }
            // The channel form and allowed formats are carried from the old data into the new
            // credentials.
            datos.FormaCanal = perfil.Datos.FormaCanal;
            datos.FormatosPermitidos = perfil.Datos.FormatosPermitidos;
            perfil.Datos = datos;
        }
        // Runs for code-login profiles too, keeping Datos.Nombre equal to the profile name.
        perfil.Datos.Nombre = nombre;
        Almacen.GuardarPerfiles(todos);
        if (Sesion.Actual?.Perfil is { } abierto && abierto.Id == perfil.Id) { abierto.Nombre = nombre; abierto.NubeAvatar = _avatar; }

        // Enlazado a la nube: allí también, o la próxima sincronización pondría lo de antes.
        if (perfil.NubeMiembro.Length > 0 && perfil.Datos.Codigo.Length > 0)
        {
            // Disabled during the cloud call so a second press cannot start another save
            // meanwhile.
            _guardar.IsEnabled = false;
            var r = await Nube.GuardarMiembroAsync(perfil.Datos.Codigo, new MiembroNube { Id = perfil.NubeMiembro, Nombre = nombre, Avatar = _avatar });
            _guardar.IsEnabled = true;
            if (!r.Ok) Navegador.Aviso("Guardado en este equipo; la nube no respondió");
        }
        // Si mientras esperaba ya se fue atrás (Escape), no se vuelve otra vez.
        if (Navegador.Actual == this) Navegador.Atras();
    }
}
