/*
 * Shows channels that keep an archive on the left and, for the selected channel, its finished
 * programs on the right, grouped by day with the newest first. PintarCanales builds the channel
 * list once and selects the first channel. Programas highlights the chosen row, fetches the
 * archive and draws it. A click on a program opens the player on its archive URL from the start,
 * and _elegido discards replies for a channel no longer selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Lo ya emitido: los canales con archivo y sus programas de los últimos días, desde el principio.</summary>
public sealed class PantallaCatchUp : UserControl
{
    private readonly StackPanel _canales = new();
    private readonly StackPanel _programas = new();
    private Canal? _elegido;

    public PantallaCatchUp()
    {
        var raiz = Piezas.Pantalla("Catch-up", "IcHistory", out _);
        var cuerpo = Piezas.EnFila(new Grid { Margin = new Thickness(0, 18, 0, 0) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        cuerpo.ColumnDefinitions.Add(new ColumnDefinition());
        cuerpo.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _canales });
        cuerpo.Children.Add(Piezas.EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _programas, Margin = new Thickness(20, 0, 0, 0) }, 0, 1));
        raiz.Children.Add(cuerpo);
        Content = raiz;
        // The list is built only on the first load, so returning from the player keeps it.
        Loaded += (_, _) => { if (_canales.Children.Count == 0) PintarCanales(); };
    }

    private void PintarCanales()
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        var conArchivo = Piezas.SinAdultos(sesion.SoloTelevision(), sesion.Catalogo.CategoriasLive, c => c.CategoriaId).Where(c => c.TieneArchivo).ToList();
        if (conArchivo.Count == 0) { _canales.Children.Add(Piezas.Texto("Ningún canal guarda lo emitido.", 16, Piezas.Gris)); return; }
        foreach (var canal in conArchivo)
        {
            var fila = Piezas.Texto($"{canal.Numero}   {canal.Nombre}   ·   {canal.DiasArchivo} d", 16);
            fila.Padding = new Thickness(10, 8, 10, 8);
            fila.Cursor = Cursors.Hand;
            fila.Tag = canal;
            fila.MouseLeftButtonUp += (_, _) => _ = Programas(canal);
            _canales.Children.Add(fila);
        }
        _ = Programas(conArchivo[0]);
    }

    private async Task Programas(Canal canal)
    {
        var sesion = Sesion.Actual;
        if (sesion == null) return;
        _elegido = canal;
        // Rows are matched to the channel through the Tag set in PintarCanales. The highlight
        // changes before the fetch, so the click shows at once.
        foreach (TextBlock t in _canales.Children.OfType<TextBlock>())
            t.Background = t.Tag == canal ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) : Brushes.Transparent;
        _programas.Children.Clear();
        // The window reaches DiasArchivo days back from now: with 3, programs that began in the
        // last three days and have already ended.
        var desde = DateTime.Now.AddDays(-canal.DiasArchivo);
        var programas = (await sesion.Api.ArchivoAsync(canal)).Where(p => p.TieneArchivo && p.Inicio >= desde && p.Fin <= DateTime.Now)
            .OrderByDescending(p => p.Inicio).ToList();
        // Another channel was clicked while this request was pending, so this reply is dropped
        // rather than overwrite the newer list.
        if (_elegido != canal) return;
        if (programas.Count == 0) _programas.Children.Add(Piezas.Texto("No hay programas guardados de este canal.", 16, Piezas.Gris));
        // Holds the last day heading written; because the list is sorted by start, a new heading
        // appears only when the formatted day changes.
        string dia = "";
        foreach (var p in programas)
        {
            string esteDia = p.Inicio.ToString("dddd d 'de' MMMM");
            if (esteDia != dia)
            {
                dia = esteDia;
                var titulo = Piezas.Texto(esteDia, 18);
                titulo.Margin = new Thickness(0, 12, 0, 8);
                _programas.Children.Add(titulo);
            }
            var cuerpo = new StackPanel();
            cuerpo.Children.Add(Piezas.Texto($"{p.Inicio:HH:mm}–{p.Fin:HH:mm}   {p.Titulo}", 16));
            if (p.Descripcion.Length > 0) cuerpo.Children.Add(Piezas.Texto(p.Descripcion, 13, Piezas.Gris));
            var fila = new Border { Background = Piezas.Tarjeta, CornerRadius = new CornerRadius(5), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Child = cuerpo };
            fila.MouseLeftButtonUp += (_, _) => Navegador.Ir(new PantallaReproductor(sesion.Api.UrlArchivo(canal, p), $"{canal.Nombre} · {p.Titulo}", "", desdeElPrincipio: true));
            _programas.Children.Add(fila);
        }
    }
}
