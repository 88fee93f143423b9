using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Controles;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>Lo que comparten las pantallas hechas en código: la cabecera con atrás, botones y cajas de texto.</summary>
internal static class Piezas
{
    public static readonly Brush Gris = new SolidColorBrush(Color.FromRgb(138, 143, 152));
    public static readonly Brush Tenue = new SolidColorBrush(Color.FromRgb(200, 204, 212));
    public static readonly Brush Tarjeta = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255));

    /// <summary>La raíz de una pantalla: fila 0 la cabecera (atrás, icono y título), fila 1 el resto.</summary>
    public static Grid Pantalla(string titulo, string icono, out StackPanel cabecera)
    {
        var raiz = new Grid { Margin = new Thickness(22, 16, 22, 16) };
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        cabecera = new StackPanel { Orientation = Orientation.Horizontal };
        var atras = new Button { Style = (Style)Application.Current.FindResource("BotonIcono") };
        atras.Content = new Icono { Clave = "IcPlayerBack", Width = 26, Height = 26, Color = Brushes.White };
        atras.Click += (_, _) => Navegador.Atras();
        cabecera.Children.Add(atras);
        cabecera.Children.Add(new Icono { Clave = icono, Width = 30, Height = 30, Color = Brushes.White, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        cabecera.Children.Add(new TextBlock
        {
            Text = titulo, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0),
        });
        raiz.Children.Add(cabecera);
        return raiz;
    }

    public static T EnFila<T>(T elemento, int fila = 1, int columna = 0) where T : UIElement
    {
        Grid.SetRow(elemento, fila);
        Grid.SetColumn(elemento, columna);
        return elemento;
    }

    public static Button Boton(string texto, Action alPulsar, bool principal = false)
    {
        var b = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = principal ? (Brush)Application.Current.FindResource("BotonEntrar") : new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            Height = principal ? 54 : 42,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(18, 0, 18, 0),
            Cursor = Cursors.Hand,
            Content = new TextBlock { Text = texto, FontSize = principal ? 17 : 14, Foreground = Brushes.White },
        };
        b.Click += (_, _) => alPulsar();
        return b;
    }

    public static TextBlock Texto(string texto, double tamano = 16, Brush? color = null) => new()
    {
        Text = texto, FontSize = tamano, Foreground = color ?? Brushes.White, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Un Campo en su caja clara, con la etiqueta encima.</summary>
    public static Campo Campo(Panel donde, string etiqueta, string icono, string marcador, bool esClave = false)
    {
        var campo = new Campo { IconoClave = icono, TextoMarcador = marcador, EsClave = esClave, Foreground = Gris, FontSize = 16 };
        donde.Children.Add(Texto(etiqueta, 14, Tenue));
        donde.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xF3, 0xF5)), CornerRadius = new CornerRadius(6),
            Height = 50, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 6, 0, 16), Child = campo,
        });
        return campo;
    }

    /// <summary>Una pantalla con scroll: la columna del medio, de ese ancho.</summary>
    public static StackPanel Columna(Grid raiz, double ancho)
    {
        var columna = new StackPanel { Width = ancho, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 24) };
        raiz.Children.Add(EnFila(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = columna }));
        return columna;
    }

    /// <summary>Un cartel con su nombre debajo; al pulsarlo, abrir.</summary>
    public static StackPanel Cartel(string nombre, string poster, Action abrir, double ancho = 150)
    {
        var marco = new Border
        {
            Width = ancho, Height = ancho * 1.5, CornerRadius = new CornerRadius(4), ClipToBounds = true,
            BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
            Background = new SolidColorBrush(Color.FromRgb(16, 18, 32)),
            Child = new ImagenRemota { Url = poster, AnchoDecodificado = (int)ancho + 50, Stretch = Stretch.UniformToFill },
        };
        var cartel = new StackPanel { Width = ancho, Margin = new Thickness(0, 0, 14, 16), Cursor = Cursors.Hand, Background = Brushes.Transparent, ToolTip = nombre };
        cartel.Children.Add(marco);
        cartel.Children.Add(new TextBlock { Text = nombre, FontSize = 14, Foreground = Tenue, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) });
        cartel.MouseEnter += (_, _) => marco.BorderBrush = Brushes.White;
        cartel.MouseLeave += (_, _) => marco.BorderBrush = Brushes.Transparent;
        cartel.MouseLeftButtonUp += (_, _) => abrir();
        return cartel;
    }

    /// <summary>Las categorías que se ven: sin las de adultos si están escondidas.</summary>
    public static IEnumerable<Categoria> Visibles(IEnumerable<Categoria> categorias) =>
        categorias.Where(c => !(Adultos.Activo && Adultos.EsCategoria(c.Nombre)));

    /// <summary>Sin lo que cae en una categoría escondida.</summary>
    public static IEnumerable<T> SinAdultos<T>(IEnumerable<T> lista, List<Categoria> categorias, Func<T, string> categoria)
    {
        if (!Adultos.Activo) return lista;
        var escondidas = categorias.Except(Visibles(categorias)).Select(c => c.Id).ToHashSet();
        return lista.Where(x => !escondidas.Contains(categoria(x)));
    }
}
