/*
 * Turns an activation code into local profiles. The code goes to PanelApi, and the code's cloud
 * members come from Nube. Each live member not yet linked to a local profile with the same
 * normalised code gets a new saved profile. Navigation is then replaced by the user selection
 * screen. The button stays disabled for the whole asynchronous run.
 */
using System.Windows;
using System.Windows.Controls;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Un código de activación trae su portal y los perfiles que tiene en la nube.</summary>
public sealed class PantallaPerfilCodigo : UserControl
{
    private readonly Campo _codigo;
    private readonly Button _activar;

    public PantallaPerfilCodigo()
    {
        var raiz = Piezas.Pantalla("Código de activación", "IcLoginLock", out _);
        var columna = Piezas.Columna(raiz, 460);
        columna.Children.Add(Piezas.Texto("Escribe el código que te dieron: se añaden los perfiles que tiene en tus otros aparatos.", 15, Piezas.Tenue));
        columna.Children.Add(new Border { Height = 18 });
        _codigo = Piezas.Campo(columna, "Código", "IcLoginLock", "Código de activación");
        _activar = Piezas.Boton("ACTIVAR", Activar, principal: true);
        columna.Children.Add(_activar);
        Content = raiz;
    }

    /// <summary>
    /// The finally block re-enables the button on every exit, including early returns.
    /// </summary>
    private async void Activar()
    {
        // A blank or spaces-only code is rejected before any network call.
        if (_codigo.Texto.Trim().Length == 0) { Navegador.Aviso("Escribe el código"); return; }
        _activar.IsEnabled = false;
        try
        {
            var datos = await PanelApi.ActivarAsync(_codigo.Texto);
            // Sin panel, o sin respuesta de él, no hay a quién preguntar por el código.
            if (datos == null) { Navegador.Aviso(await PanelApi.DetallesAsync() == null ? "La activación por código no está disponible" : "Ese código no es válido"); return; }
            // The code returned by the panel is the key for both the cloud lookup and local
            // matching.
            string codigo = datos.Codigo;
            var miembros = await Nube.MiembrosAsync(codigo);
            // A failed or empty answer gives an empty list; members marked deleted are left out.
            var vivos = miembros.Valor?.Where(m => !m.Borrado).ToList() ?? [];
            if (vivos.Count == 0)
            {
                // Sin miembros todavía: se crea uno, enlazado si la nube responde.
                var nuevo = await Nube.GuardarMiembroAsync(codigo, new MiembroNube { Nombre = datos.Usuario });
                // If saving fails, an unlinked member built locally is used, so one profile is
                // still added.
                vivos.Add(nuevo.Valor ?? new MiembroNube { Nombre = datos.Usuario });
            }
            var todos = Almacen.Perfiles();
            // Member ids already tied to local profiles of this same normalised code.
            var yaEstan = todos.Where(p => Nube.Normalizar(p.Datos.Codigo) == codigo).Select(p => p.NubeMiembro).ToHashSet();
            int agregados = 0;
            // Un perfil sin enlazar de este código ya cuenta: reintentar sin nube no añade otro.
            foreach (var m in vivos.Where(m => !yaEstan.Contains(m.Id)))
            {
                // Each member gets its own Perfil built from the panel's URL, user and password,
                // named after the member.
                var copia = Perfil.DesdeUrl(datos.UrlBase, datos.Usuario, datos.Clave);
                copia.TipoLogin = datos.TipoLogin;
                copia.Codigo = codigo;
                copia.Nombre = m.Nombre;
                todos.Add(new PerfilGuardado
                {
                    Id = Guid.NewGuid().ToString("N"), Nombre = m.Nombre, Datos = copia,
                    NubeMiembro = m.Id, NubeAvatar = m.Avatar, UltimoUso = DateTime.Now,
                });
                agregados++;
            }
            // Saved even when nothing was added.
            Almacen.GuardarPerfiles(todos);
            Navegador.Aviso(agregados == 0 ? "Ya tenías todos los perfiles de este código" : $"Perfiles añadidos: {agregados}");
            // Replaces the current screen rather than pushing a new one.
            Navegador.Reemplazar(new PantallaUsuarios(esElInicio: true));
        }
        finally { _activar.IsEnabled = true; }
    }
}
