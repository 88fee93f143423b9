/*
 * Shows a list of image URLs as a clickable thumbnail grid, with a near-opaque viewer drawn over
 * the grid in the same cell. The constructor builds the top bar and the grid, then the viewer.
 * Each thumbnail click calls Abrir, which stores the index, shows the viewer and paints it. The
 * arrow buttons and the Left and Right keys go through Mover, which wraps the shared index and
 * repaints. The back button, ManejaAtras and Escape all close the viewer first while it is open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;

namespace AllTv.App.Vistas;

/// <summary>
/// Galería de una ficha: las imágenes en cuadrícula y, al pulsarlas, una
/// imagen más grande con flechas para recorrerlas.
/// </summary>
public sealed class PantallaGaleria : UserControl, IPantallaConAtras
{
    /// <summary>
    /// Read by Mover and Pintar at view time, while the thumbnails are built from it only once, in
    /// the constructor.
    /// </summary>
    private readonly List<string> _imagenes;
    /// <summary>
    /// Its Visibility is the only open or closed state of the viewer, and Abierto reads it.
    /// </summary>
    private readonly Grid _visor = new Grid { Visibility = Visibility.Collapsed };
    private readonly ImagenRemota _grande = new ImagenRemota { Stretch = Stretch.Uniform, AnchoDecodificado = 1600, Margin = new Thickness(90, 70, 90, 70) };
    private readonly TextBlock _cuenta = new TextBlock
    {
        FontSize = 15,
        Foreground = new SolidColorBrush(Color.FromRgb(200, 204, 212)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 24),
    };
    /// <summary>
    /// Zero-based position of the image shown in the viewer, set only by Abrir and Mover.
    /// </summary>
    private int _indice;

    public PantallaGaleria(List<string> imagenes, string titulo)
    {
        _imagenes = imagenes;

        var raiz = new Grid { Margin = new Thickness(40, 28, 40, 28) };
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Barra superior
        var barra = new StackPanel { Orientation = Orientation.Horizontal };
        var atras = new Button { Style = (Style)Application.Current.FindResource("BotonIcono") };
        atras.Content = new Icono { Clave = "IcPlayerBack", Width = 26, Height = 26, Color = Brushes.White };
        atras.Click += (_, _) => Salir();
        barra.Children.Add(atras);
        barra.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        });
        // The count is taken once here and does not track later changes to the list.
        barra.Children.Add(new TextBlock
        {
            Text = imagenes.Count + " imágenes  ·  pulsa una para verla grande",
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 152)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 0, 0),
        });
        raiz.Children.Add(barra);

        // Cuadrícula
        var cuadricula = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        for (int i = 0; i < imagenes.Count; i++)
        {
            // A for-loop variable is shared across iterations, so each handler needs its own copy.
            // Capturing i directly would open every thumbnail at imagenes.Count.
            int indice = i;
            var miniatura = new Border
            {
                Width = 420, Height = 236,
                Margin = new Thickness(0, 0, 12, 12),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Background = new SolidColorBrush(Color.FromRgb(16, 18, 32)),
                Child = new ImagenRemota { Url = imagenes[i], AnchoDecodificado = 520, Stretch = Stretch.UniformToFill },
            };
            miniatura.MouseEnter += (_, _) => miniatura.BorderBrush = Brushes.White;
            miniatura.MouseLeave += (_, _) => miniatura.BorderBrush = Brushes.Transparent;
            // Passes the copied index, so the viewer opens on the thumbnail that was clicked.
            miniatura.MouseLeftButtonUp += (_, _) => Abrir(indice);
            cuadricula.Children.Add(miniatura);
        }
        var desplazador = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cuadricula };
        Grid.SetRow(desplazador, 1);
        raiz.Children.Add(desplazador);

        // Visor a pantalla completa, encima de todo
        ArmarVisor();

        // The viewer comes after raiz in the same cell, so it paints on top and covers the grid
        // whenever it is Visible.
        Content = new Grid { Children = { raiz, _visor } };

        // The control must be focusable for Focus() to take effect. PreviewKeyDown lets AlTeclear
        // see keys before focused children such as buttons.
        Focusable = true;
        Loaded += (_, _) => Focus();
        PreviewKeyDown += AlTeclear;
    }

    private void ArmarVisor()
    {
        // Alpha 0xF2 leaves the grid only faintly visible behind the viewer.
        _visor.Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x05, 0x06, 0x0C));

        // Later children draw above earlier ones, so the counter and buttons sit over the large
        // image.
        _visor.Children.Add(_grande);

        _visor.Children.Add(_cuenta);

        var anterior = BotonRedondo("IcSkipPrevious", "Imagen anterior");
        anterior.HorizontalAlignment = HorizontalAlignment.Left;
        anterior.Margin = new Thickness(18, 0, 0, 0);
        anterior.Click += (_, _) => Mover(-1);
        _visor.Children.Add(anterior);

        var siguiente = BotonRedondo("IcSkipNext", "Imagen siguiente");
        siguiente.HorizontalAlignment = HorizontalAlignment.Right;
        siguiente.Margin = new Thickness(0, 0, 18, 0);
        siguiente.Click += (_, _) => Mover(1);
        _visor.Children.Add(siguiente);

        var cerrar = BotonRedondo("IcClose", "Cerrar");
        cerrar.HorizontalAlignment = HorizontalAlignment.Right;
        cerrar.VerticalAlignment = VerticalAlignment.Top;
        cerrar.Margin = new Thickness(0, 14, 18, 0);
        cerrar.Click += (_, _) => Cerrar();
        _visor.Children.Add(cerrar);
    }

    private static Button BotonRedondo(string icono, string ayuda)
    {
        var boton = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonIcono"),
            Width = 64, Height = 64,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            ToolTip = ayuda,
        };
        boton.Content = new Icono { Clave = icono, Width = 28, Height = 28, Color = Brushes.White };
        return boton;
    }

    private void Abrir(int indice)
    {
        // With an empty list no thumbnail exists to call this, but the guard keeps Pintar from
        // indexing an empty list.
        if (_imagenes.Count == 0) return;
        _indice = indice;
        _visor.Visibility = Visibility.Visible;
        Pintar();
        // Clicking may move focus into the thumbnail area, so focus is taken back to keep arrow
        // keys reaching AlTeclear.
        Focus();
    }

    private void Mover(int paso)
    {
        if (_imagenes.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative. For example, with 5 images
        // at index 0, a step of -1 gives (0-1+5)%5 = 4, the last image. At index 4, a step of +1
        // gives (4+1+5)%5 = 0.
        _indice = (_indice + paso + _imagenes.Count) % _imagenes.Count;
        Pintar();
    }

    private void Pintar()
    {
        // Relies on _indice already being valid, which Abrir and Mover ensure before calling.
        _grande.Url = _imagenes[_indice];
        // Shown one-based, so index 0 of 5 reads "1 de 5".
        _cuenta.Text = $"{_indice + 1} de {_imagenes.Count}";
    }

    private void Cerrar() => _visor.Visibility = Visibility.Collapsed;

    private bool Abierto => _visor.Visibility == Visibility.Visible;

    /// <summary>La ventana toma Escape antes que la galería: con el visor abierto, lo cierra.</summary>
    public bool ManejaAtras()
    {
        // Returning false tells the caller the back action was not consumed here.
        if (!Abierto) return false;
        Cerrar();
        return true;
    }

    // Con el visor abierto, "atrás" lo cierra en lugar de salir de la galería.
    private void Salir()
    {
        // Only with the viewer closed does the back button leave the gallery.
        if (Abierto) Cerrar();
        else Navegador.Atras();
    }

    private void AlTeclear(object remitente, KeyEventArgs e)
    {
        // While the grid is showing, keys pass through untouched for normal scrolling and
        // navigation.
        if (!Abierto)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Left: Mover(-1); e.Handled = true; break;
            case Key.Right: Mover(1); e.Handled = true; break;
            // Each of the three cases marks the key handled so it does not also act on other
            // elements in the route.
            case Key.Escape: Cerrar(); e.Handled = true; break;
        }
    }
}
