/*
 * Builds the settings screen in code. Each checkbox writes its setting to Almacen.Ajustes and
 * saves at once. When the open profile lists allowed channel formats, a radio group lets the user
 * pick one, and the choice is applied to the session and to the stored profile list.
 */
using System.Windows;
using System.Windows.Controls;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Los ajustes de la app y el formato de los canales del perfil; se guardan al momento.</summary>
public sealed class PantallaAjustes : UserControl
{
    public PantallaAjustes()
    {
        var raiz = Piezas.Pantalla("Ajustes", "IcSettings", out _);
        var columna = Piezas.Columna(raiz, 620);
        var ajustes = Almacen.Ajustes;
        // With a window open, full screen is read from it and changed through it; without one,
        // only the stored setting is used and saved.
        columna.Children.Add(Casilla("Pantalla completa", Navegador.Ventana?.EstaEnPantallaCompleta ?? ajustes.PantallaCompleta,
            si => { if (Navegador.Ventana != null) Navegador.Ventana.PantallaCompleta(si); else { ajustes.PantallaCompleta = si; Almacen.GuardarAjustes(); } }));
        columna.Children.Add(Casilla("Entrar directamente en el último perfil", ajustes.EntrarSolo, si => { ajustes.EntrarSolo = si; Almacen.GuardarAjustes(); }));
        columna.Children.Add(Casilla("Ocultar las categorías para adultos", ajustes.OcultarAdultos, si => { ajustes.OcultarAdultos = si; Almacen.GuardarAjustes(); }));
        columna.Children.Add(Casilla("Dibujar sin la tarjeta gráfica (al volver a abrir la app)", ajustes.DibujadoPorSoftware, si => { ajustes.DibujadoPorSoftware = si; Almacen.GuardarAjustes(); }));

        var perfil = Sesion.Actual?.Perfil;
        if (perfil != null && perfil.Datos.FormatosPermitidos.Count > 0)
        {
            var titulo = Piezas.Texto("Formato de los canales", 20);
            titulo.Margin = new Thickness(0, 24, 0, 8);
            columna.Children.Add(titulo);
            // An empty FormaCanal shows the first allowed format as selected.
            string actual = perfil.Datos.FormaCanal.Length > 0 ? perfil.Datos.FormaCanal : perfil.Datos.FormatosPermitidos[0];
            foreach (var formato in perfil.Datos.FormatosPermitidos)
            {
                // IsChecked is set before the Checked handler is attached, so building the group
                // saves nothing.
                var opcion = new RadioButton { Content = formato, GroupName = "formato", IsChecked = formato == actual, Foreground = Piezas.Tenue, FontSize = 16, Margin = new Thickness(0, 6, 0, 6) };
                opcion.Checked += (_, _) => ElegirFormato(perfil, formato);
                columna.Children.Add(opcion);
            }
        }
        Content = raiz;
    }

    private static CheckBox Casilla(string texto, bool marcada, Action<bool> cambiar)
    {
        // The initial value is set before subscribing, so only user clicks call cambiar.
        var casilla = new CheckBox { Content = texto, IsChecked = marcada, Foreground = Piezas.Tenue, FontSize = 16, Margin = new Thickness(0, 8, 0, 8) };
        casilla.Checked += (_, _) => cambiar(true);
        casilla.Unchecked += (_, _) => cambiar(false);
        return casilla;
    }

    /// <summary>Vale ya para la sesión abierta y queda guardado en el perfil.</summary>
    private static void ElegirFormato(PerfilGuardado perfil, string formato)
    {
        // The session's profile object is changed first so the choice applies now. The stored list
        // is then reloaded, and the entry with the same Id is updated and saved. If that Id is no
        // longer stored, only the session changes.
        perfil.Datos.FormaCanal = formato;
        var todos = Almacen.Perfiles();
        var guardado = todos.FirstOrDefault(p => p.Id == perfil.Id);
        if (guardado == null) return;
        guardado.Datos.FormaCanal = formato;
        Almacen.GuardarPerfiles(todos);
    }
}
