/*
 * Shows the pending notices as a scrollable list of cards under a header with a back button. When
 * the control loads, Cargar asks Avisos.PendientesAsync for the notices, rebuilds the list from
 * scratch, and shows the "No hay avisos" text only when there are none. Each card comes from Fila.
 * Its Descartar button hides that notice through Almacen.OcultarAviso and then calls Cargar again,
 * so the cards and the empty text are refreshed together from the newest result.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

public sealed class PantallaNotificaciones : UserControl
{
    /// <summary>
    /// Empty-state text. Cargar shows or collapses it, and it is never part of the card list.
    /// </summary>
    private readonly TextBlock _vacio;
    private readonly StackPanel _lista = new();

    public PantallaNotificaciones()
    {
        var raiz = new Grid { Margin = new Thickness(22, 16, 22, 16) };
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var cabecera = new StackPanel { Orientation = Orientation.Horizontal };
        var atras = new Button { Style = (Style)Application.Current.FindResource("BotonIcono") };
        atras.Content = new Icono { Clave = "IcPlayerBack", Width = 26, Height = 26, Color = Brushes.White };
        atras.Click += (_, _) => Navegador.Atras();
        cabecera.Children.Add(atras);
        cabecera.Children.Add(new Icono
        {
            Clave = "IcRoundNotifications",
            Width = 30,
            Height = 30,
            Color = Brushes.White,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        cabecera.Children.Add(new TextBlock
        {
            Text = "Avisos",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
        });
        raiz.Children.Add(cabecera);

        _vacio = new TextBlock
        {
            Text = "No hay avisos",
            FontSize = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 152)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // _vacio and the scroll viewer share row 1, one drawn over the other. When _vacio is
        // visible the list has no cards, so only the text shows.
        Grid.SetRow(_vacio, 1);
        raiz.Children.Add(_vacio);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 18, 0, 0),
            Content = _lista,
        };
        Grid.SetRow(scroll, 1);
        raiz.Children.Add(scroll);

        Content = raiz;
        // Loaded can fire again each time the control re-enters the visual tree, and the list is
        // reloaded then too. Cargar clears before refilling, so cards do not pile up.
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        // The list is cleared only after the await. The old cards stay on screen while the request
        // runs, and the rebuild afterwards happens in one synchronous pass.
        var avisos = await Avisos.PendientesAsync(false);
        _lista.Children.Clear();
        _vacio.Visibility = avisos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var aviso in avisos)
        {
            _lista.Children.Add(Fila(aviso));
        }
    }

    private UIElement Fila(Notificacion aviso)
    {
        var cuerpo = new StackPanel();
        cuerpo.Children.Add(new TextBlock
        {
            Text = aviso.Titulo,
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        });
        if (aviso.Mensaje.Length > 0)
        {
            cuerpo.Children.Add(new TextBlock
            {
                Text = aviso.Mensaje,
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 204, 212)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        // The description is skipped when it is empty or when it repeats Mensaje exactly, so the
        // same text never appears twice on a card.
        if (aviso.Descripcion.Length > 0 && aviso.Descripcion != aviso.Mensaje)
        {
            cuerpo.Children.Add(new TextBlock
            {
                Text = aviso.Descripcion,
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 152)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }

        // The date and the button share the footer grid's single cell. The date keeps the default
        // left alignment and the button is pushed to the right.
        var fondo = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        fondo.Children.Add(new TextBlock
        {
            Text = aviso.Fecha,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(108, 114, 128)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var descartar = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new TextBlock { Text = "Descartar", FontSize = 14, Foreground = Brushes.White },
        };
        // The notice is hidden by its Id, and then the whole list is fetched again instead of
        // removing just this card. The screen therefore shows whatever PendientesAsync returns
        // after the change.
        descartar.Click += async (_, _) =>
        {
            Almacen.OcultarAviso(aviso.Id);
            await Cargar();
        };
        fondo.Children.Add(descartar);
        cuerpo.Children.Add(fondo);

        // The card has a faint white fill (alpha 13 of 255, about 5%) and border (alpha 24, about
        // 9%). It is capped at 1100 wide and left-aligned so wide windows do not stretch it.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 0, 0, 12),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = cuerpo,
        };
    }
}
