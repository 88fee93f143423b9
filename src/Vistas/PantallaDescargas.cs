/*
 * Builds a WPF downloads screen entirely in code, listing each entry from Descargas.Todas as a
 * bordered row whose text, progress bar and buttons depend on its EstadoDescarga. On Loaded it
 * subscribes to Descargas.Cambio, calls Descargas.Reanudar and paints once; on Unloaded it
 * unsubscribes. Each Cambio queues Pintar on the dispatcher, which throws away every row and
 * rebuilds them, so rows keep no state between paints. Row buttons call back into Descargas by Id,
 * and the header button opens Descargas.Carpeta through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// La lista de descargas de contenidos que han llegado del servidor. Cada fila
/// enseña el progreso y deja elegir lo que toque: reproducir si ya terminó,
/// volver a intentar si falló y quitar. Al abrirse la pantalla se retoma lo
/// que quedó pendiente.
/// </summary>
public sealed class PantallaDescargas : UserControl
{
    /// <summary>
    /// Holds one Border per download; Pintar clears and refills it on every repaint.
    /// </summary>
    private readonly StackPanel _lista = new();
    /// <summary>
    /// Shares grid row 1 with the scroll viewer and is made visible only when Pintar finds no
    /// downloads.
    /// </summary>
    private readonly TextBlock _vacio;

    public PantallaDescargas()
    {
        var cuerpo = new Grid { Margin = new Thickness(22, 16, 22, 16) };
        cuerpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cuerpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Cabecera: atrás, el icono, el título y el acceso a la carpeta.
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal };
        var atras = new Button { Style = (Style)Application.Current.FindResource("BotonIcono") };
        atras.Content = new Icono { Clave = "IcPlayerBack", Width = 26, Height = 26, Color = Brushes.White };
        atras.Click += (_, _) => Navegador.Atras();
        cabecera.Children.Add(atras);
        cabecera.Children.Add(new Icono
        {
            Clave = "IvDownloading",
            Width = 30,
            Height = 30,
            Color = Brushes.White,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        cabecera.Children.Add(new TextBlock
        {
            Text = "Descargas",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
        });
        var carpeta = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            Height = 42,
            Padding = new Thickness(20, 0, 20, 0),
            Margin = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Open folder", FontSize = 15, Foreground = Brushes.White },
        };
        carpeta.Click += (_, _) => AbrirCarpeta();
        cabecera.Children.Add(carpeta);
        cuerpo.Children.Add(cabecera);

        // Sin nada que enseñar.
        _vacio = new TextBlock
        {
            Text = "No hay nada aquí",
            FontSize = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 152)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // Both the empty-state text and the scroll viewer sit in row 1; the list is empty whenever
        // the text is visible, so they do not compete for content.
        Grid.SetRow(_vacio, 1);
        cuerpo.Children.Add(_vacio);

        var desplazable = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 18, 0, 0),
            Content = _lista,
        };
        Grid.SetRow(desplazable, 1);
        cuerpo.Children.Add(desplazable);

        Content = cuerpo;

        // Subscribing here and unsubscribing on Unloaded stops a screen removed from the tree from
        // repainting; if the control is loaded again it resubscribes and calls Reanudar again.
        Loaded += (_, _) =>
        {
            Descargas.Cambio += AlCambiar;
            Descargas.Reanudar();
            Pintar();
        };
        Unloaded += (_, _) => Descargas.Cambio -= AlCambiar;
    }

    /// <summary>
    /// BeginInvoke queues Pintar asynchronously on this control's dispatcher, so the rebuild
    /// touches the UI elements on their own thread whichever thread raised Cambio.
    /// </summary>
    private void AlCambiar() => Dispatcher.BeginInvoke(Pintar);

    private void Pintar()
    {
        // Descending on a bool puts true first, so active downloads lead; within each group the
        // most recent Empezada comes first. A waiting entry that started later therefore precedes
        // a finished one that started earlier.
        var todas = Descargas.Todas().OrderByDescending(d => d.Estado == EstadoDescarga.Descargando)
            .ThenByDescending(d => d.Empezada).ToList();
        // Rows are rebuilt from scratch, so every state change is reflected without patching
        // existing elements.
        _lista.Children.Clear();
        _vacio.Visibility = todas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var descarga in todas)
            _lista.Children.Add(Fila(descarga));
    }

    /// <summary>
    /// Three columns: the fixed-size poster, the text taking the remaining width, and the action
    /// buttons sized to fit.
    /// </summary>
    private UIElement Fila(Descarga d)
    {
        var fila = new Grid();
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var poster = new Border
        {
            Width = 92,
            Height = 138,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(16, 18, 32)),
            Child = new ImagenRemota { Url = d.Poster, AnchoDecodificado = 140, Stretch = Stretch.UniformToFill },
        };
        fila.Children.Add(poster);

        var texto = new StackPanel { Margin = new Thickness(18, 4, 18, 0), VerticalAlignment = VerticalAlignment.Center };
        texto.Children.Add(new TextBlock
        {
            Text = d.Titulo,
            FontSize = 18,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // For Descargando the percentage is added only when Total is known; the cast truncates, so
        // Progreso 0.997 shows 99%. The default arm covers Fallida and any other state.
        var resumen = d.Estado switch
        {
            EstadoDescarga.Descargando => $"{Descargas.Tamano(d.Bytes)} de {Descargas.Tamano(d.Total)}"
                + (d.Total > 0 ? $"  ·  {(int)(d.Progreso * 100)}%" : ""),
            EstadoDescarga.Terminada => $"Descargada  ·  {Descargas.Tamano(d.Bytes)}",
            EstadoDescarga.Esperando => "En cola",
            EstadoDescarga.Cancelada => "Cancelada",
            _ => "No se pudo descargar",
        };
        texto.Children.Add(new TextBlock
        {
            Text = resumen,
            FontSize = 14,
            Foreground = d.Estado == EstadoDescarga.Fallida
                ? (Brush)Application.Current.FindResource("Rojo")
                : new SolidColorBrush(Color.FromRgb(138, 143, 152)),
            Margin = new Thickness(0, 6, 0, 0),
        });

        // A bar appears only for Descargando and Esperando; it is indeterminate when the total
        // size is 0 while downloading, otherwise it shows Progreso on the 0–1 range.
        if (d.Estado is EstadoDescarga.Descargando or EstadoDescarga.Esperando)
        {
            texto.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = d.Progreso,
                IsIndeterminate = d.Total == 0 && d.Estado == EstadoDescarga.Descargando,
                Height = 4,
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                Foreground = (Brush)Application.Current.FindResource("Naranja"),
                BorderThickness = new Thickness(0),
            });
        }
        Grid.SetColumn(texto, 1);
        fila.Children.Add(texto);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Finished entries can be played; the file is checked at click time because it may have
        // been removed since the row was built.
        if (d.Estado == EstadoDescarga.Terminada)
            acciones.Children.Add(Boton("REPRODUCIR", () =>
            {
                if (!File.Exists(d.Archivo))
                {
                    Navegador.Aviso("El archivo ya no está en el disco");
                    return;
                }
                Navegador.Ir(new PantallaReproductor(d.Archivo, d.Titulo, d.Clave, false));
            }));
        // Failed or cancelled entries offer RETRY by Id; the new state arrives through Cambio and
        // a repaint.
        if (d.Estado is EstadoDescarga.Fallida or EstadoDescarga.Cancelada)
            acciones.Children.Add(Boton("RETRY", () => Descargas.Reintentar(d.Id)));
        // Only entries still downloading or queued offer PARAR.
        if (d.Estado is EstadoDescarga.Descargando or EstadoDescarga.Esperando)
            acciones.Children.Add(Boton("PARAR", () => Descargas.Cancelar(d.Id)));
        // DELETE is offered in every state; the question asked depends on whether the download
        // finished.
        acciones.Children.Add(Boton("DELETE", () =>
        {
            var preguntar = d.Estado == EstadoDescarga.Terminada
                ? "¿Borrar también el archivo del disco?" : "¿Quitar de la lista?";
            // Any answer other than Yes, including closing the dialog, leaves the entry untouched.
            if (MessageBox.Show(preguntar, "ALL TV", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
            // Both prompts lead to the same call with the same arguments.
            Descargas.Quitar(d.Id, true);
        }));
        Grid.SetColumn(acciones, 2);
        fila.Children.Add(acciones);

        // Each row is wrapped in a translucent bordered card with 12 units of space below it to
        // separate consecutive entries.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = fila,
        };
    }

    /// <summary>
    /// Shared factory for the row buttons: same style and size for each, with the click forwarded
    /// to the given action.
    /// </summary>
    private static Button Boton(string texto, Action alPulsar)
    {
        var b = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Height = 42,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(18, 0, 18, 0),
            Cursor = Cursors.Hand,
            Content = new TextBlock { Text = texto, FontSize = 14, Foreground = Brushes.White },
        };
        b.Click += (_, _) => alPulsar();
        return b;
    }

    /// <summary>
    /// Creating the folder first means the shell always receives an existing path; CreateDirectory
    /// does nothing if it is already there. UseShellExecute is required so a folder path is opened
    /// by the shell rather than started as a program, and any exception on either step ends in a
    /// notice instead of propagating.
    /// </summary>
    private static void AbrirCarpeta()
    {
        try
        {
            Directory.CreateDirectory(Descargas.Carpeta);
            Process.Start(new ProcessStartInfo(Descargas.Carpeta) { UseShellExecute = true });
        }
        catch { Navegador.Aviso("No se pudo abrir la carpeta"); }
    }
}
