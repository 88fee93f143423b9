/*
 * Builds a help screen: a left-aligned column with an empty block for the panel's details, a
 * version link, and a table of keys drawn from a fixed list. Each time the control loads, Cargar
 * asks PanelApi for the details and refills that block. Fila is the shared two-column row for both
 * details and keys, so both line up on the same 220-pixel label column.
 */
using System.Windows;
using System.Windows.Controls;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Quién hace la app (si el panel lo dice), la versión y las teclas.</summary>
public sealed class PantallaAyuda : UserControl
{
    /// <summary>
    /// Each (key, action) pair becomes one row under the "Teclas" heading, in this order, so adding
    /// an entry here is enough to show it.
    /// </summary>
    private static readonly (string Tecla, string Hace)[] Teclas =
    {
        ("Esc", "Atrás; sale antes de la pantalla completa o de la ventanita"),
        ("F11", "Pantalla completa"),
        ("↑ ↓  ·  RePág AvPág", "En el reproductor: canal anterior o siguiente"),
        ("← →", "En el reproductor: 10 segundos atrás o adelante; en la galería: imagen anterior o siguiente"),
        ("Espacio", "En el reproductor: pausa"),
        ("Intro", "En la búsqueda: buscar ya"),
    };

    private readonly StackPanel _datos = new();

    public PantallaAyuda()
    {
        var raiz = Piezas.Pantalla("Ayuda", "IcInformation", out _);
        var columna = Piezas.Columna(raiz, 760);
        columna.HorizontalAlignment = HorizontalAlignment.Left;
        columna.Children.Add(_datos);
        columna.Children.Add(new EnlaceVersion { Margin = new Thickness(0, 8, 0, 24) });
        columna.Children.Add(Piezas.Texto("Teclas", 20));
        foreach (var (tecla, hace) in Teclas) columna.Children.Add(Fila(tecla, hace));
        Content = raiz;
        // Loaded can fire again when the control returns to the visual tree, which runs Cargar
        // again; the Clear at its start keeps rows from doubling.
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        var detalles = await PanelApi.DetallesAsync();
        _datos.Children.Clear();
        if (detalles == null) return;
        // Pairs with an empty value get no row. The description has an empty label, so its row has
        // a blank left column. "Hecha por" falls back to Autor when DesarrolladaPor is empty.
        foreach (var (etiqueta, valor) in new[]
        {
            ("App", detalles.NombreApp), ("", detalles.Descripcion), ("Correo", detalles.Email), ("Contacto", detalles.Contacto),
            ("Web", detalles.Web), ("Hecha por", detalles.DesarrolladaPor.Length > 0 ? detalles.DesarrolladaPor : detalles.Autor),
        })
            if (valor.Length > 0) _datos.Children.Add(Fila(etiqueta, valor));
        _datos.Children.Add(new Border { Height = 12 });
    }

    private static Grid Fila(string etiqueta, string valor)
    {
        var fila = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        fila.ColumnDefinitions.Add(new ColumnDefinition());
        var izquierda = Piezas.Texto(etiqueta, 16);
        izquierda.FontWeight = FontWeights.SemiBold;
        fila.Children.Add(izquierda);
        fila.Children.Add(Piezas.EnFila(Piezas.Texto(valor, 16, Piezas.Tenue), 0, 1));
        return fila;
    }
}
