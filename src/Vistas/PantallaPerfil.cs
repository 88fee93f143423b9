/*
 * Builds the account screen: a header with a back button over a scrollable column of label and
 * value rows. On load, Cargar draws the rows at once from the current session's held account,
 * awaits RefrescarCuentaAsync, and then draws them again. The screen is filled before the refresh
 * returns and updated when it does. Pintar rebuilds the whole column each time and ends with a
 * button that, once confirmed, closes the session and replaces this screen with the entry screen.
 */
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Nº de cuenta, estado, caducidad y conexiones, montados sobre <see cref="Sesion.RefrescarCuentaAsync"/>.</summary>
public sealed class PantallaPerfil : UserControl
{
    /// <summary>
    /// Column of rows that Pintar empties and refills on every paint.
    /// </summary>
    private readonly StackPanel _datos = new();

    public PantallaPerfil()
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
            Clave = "IcOutlinePerson",
            Width = 30,
            Height = 30,
            Color = Brushes.White,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        cabecera.Children.Add(new TextBlock
        {
            Text = "Tu cuenta",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
        });
        raiz.Children.Add(cabecera);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 18, 0, 0),
            Content = _datos,
        };
        Grid.SetRow(scroll, 1);
        raiz.Children.Add(scroll);

        Content = raiz;
        Loaded += async (_, _) => await Cargar();
    }

    private async Task Cargar()
    {
        var sesion = Sesion.Actual;
        // Without a session there is nothing to read, so the column stays empty.
        if (sesion is null)
        {
            return;
        }
        // The first paint uses the values the session already holds. The second repeats the whole
        // build with whatever the refresh left in sesion.Cuenta.
        Pintar(sesion);
        await sesion.RefrescarCuentaAsync();
        Pintar(sesion);
    }

    private void Pintar(Sesion sesion)
    {
        // Clearing first lets Cargar call Pintar twice without duplicating rows or the button.
        _datos.Children.Clear();

        var cuenta = sesion.Cuenta;
        var datos = sesion.Perfil.Datos;
        // The account's user name is used when it is non-empty; otherwise the profile's stored
        // user name is shown.
        _datos.Children.Add(Fila("User name", cuenta.Usuario.Length > 0 ? cuenta.Usuario : datos.Usuario));
        _datos.Children.Add(Fila("Status", cuenta.Estado.Length > 0 ? cuenta.Estado : "—"));
        // A null expiry shows as Unlimited. Otherwise the date is written as full month name, day
        // and four-digit year in the current culture.
        _datos.Children.Add(Fila("Expiration",
            cuenta.Expira is null ? "Unlimited" : cuenta.Expira.Value.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)));
        // Shown as active over allowed: 1 active of 3 gives "1 / 3".
        _datos.Children.Add(Fila("Active connections", $"{cuenta.ConexionesActivas} / {cuenta.MaxConexiones}"));
        _datos.Children.Add(Fila("Trial account", cuenta.EsPrueba ? "Yes" : "No"));
        _datos.Children.Add(Fila("Portal", datos.Host));
        // The channel count comes from SoloTelevision(), while movies and series are counted
        // straight from sesion.Catalogo.
        _datos.Children.Add(Fila("Content",
            $"{sesion.SoloTelevision().Count} channels · {sesion.Catalogo.Peliculas.Count} movies · {sesion.Catalogo.Series.Count} series"));
        if (cuenta.Mensaje.Length > 0)
        {
            _datos.Children.Add(Fila("Message", cuenta.Mensaje));
        }

        // Cambiar de perfil: cerrar sesión y volver a entrada.
        var cambiar = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = (Brush)Application.Current.FindResource("BotonEntrar"),
            Height = 54,
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 18, 0, 0),
            Content = new TextBlock { Text = "CAMBIAR DE PERFIL", FontSize = 17, Foreground = Brushes.White },
        };
        // A new button is created on each Pintar, so only the newest one is on screen with this
        // handler. Any answer but Yes leaves the session untouched. Otherwise the session is
        // closed before the entry screen replaces this one.
        cambiar.Click += (_, _) =>
        {
            if (MessageBox.Show("¿Cambiar de perfil?", "ALL TV", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            Sesion.Cerrar();
            Navegador.Reemplazar(new PantallaEntrada());
        };
        _datos.Children.Add(cambiar);
    }

    private static Border Fila(string etiqueta, string valor)
    {
        var grid = new Grid();
        // The fixed 260-wide label column makes every value start at the same position across
        // rows, and the star column wraps long values.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = etiqueta,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
        });
        var texto = new TextBlock
        {
            Text = valor,
            FontSize = 17,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(texto, 1);
        grid.Children.Add(texto);

        // Same card styling as the notices list, capped at 900 wide and left-aligned.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 10),
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid,
        };
    }
}
