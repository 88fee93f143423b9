/*
 * Shows a slideshow of background images with a title and a second line of text at the bottom. Two
 * stacked image layers take turns: one fades in while the other fades out, under a dark
 * translucent rectangle that keeps the text readable. Arrancar loads the list and shows the first
 * slide. A nine-second timer then calls Pasar, and it only runs while there are at least two
 * slides and the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AllTv.App.Controles;

/// <summary>Fondos que se van fundiendo uno en otro, con su título y su línea abajo.</summary>
public sealed class FondoRotatorio : Grid
{
    public sealed record Lamina(string Imagen, string Titulo, string Linea);

    private readonly ImagenRemota _a = Capa();
    private readonly ImagenRemota _b = Capa();
    private readonly TextBlock _titulo = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
    private readonly TextBlock _linea = new() { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(200, 204, 212)) };
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(9) };
    private List<Lamina> _laminas = [];
    /// <summary>
    /// Starts at -1 so the first Pasar lands on index 0.
    /// </summary>
    private int _actual = -1;
    /// <summary>
    /// True means layer A is the one showing. Pasar flips it, so each call fades in whichever layer
    /// was hidden.
    /// </summary>
    private bool _enA;

    public FondoRotatorio()
    {
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0C, 0x10));
        Children.Add(_a);
        Children.Add(_b);
        Children.Add(new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0x0B, 0x0C, 0x10)) });
        var pie = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(40, 0, 0, 30) };
        pie.Children.Add(_titulo);
        pie.Children.Add(_linea);
        Children.Add(pie);
        _reloj.Tick += (_, _) => Pasar();
        Unloaded += (_, _) => _reloj.Stop();
        // Restarts the timer that Unloaded stopped, so a slideshow survives being removed and
        // added again.
        Loaded += (_, _) => { if (_laminas.Count > 1) _reloj.Start(); };
    }

    private static ImagenRemota Capa() => new() { Stretch = Stretch.UniformToFill, AnchoDecodificado = 1600, Opacity = 0 };

    public void Arrancar(List<Lamina> laminas)
    {
        _laminas = laminas;
        _actual = -1;
        _reloj.Stop();
        // An empty list stops the rotation and leaves the current image and text as they were.
        if (laminas.Count == 0) return;
        Pasar();
        if (laminas.Count > 1) _reloj.Start();
    }

    private void Pasar()
    {
        if (_laminas.Count == 0) return;
        // With three slides the index runs 0, 1, 2, 0, and so on.
        _actual = (_actual + 1) % _laminas.Count;
        var lamina = _laminas[_actual];
        var entra = _enA ? _b : _a;
        var sale = _enA ? _a : _b;
        _enA = !_enA;
        // ImagenRemota clears its picture and loads the new one asynchronously, so the fade can
        // begin before the image arrives.
        entra.Url = lamina.Imagen;
        var duracion = TimeSpan.FromMilliseconds(1400);
        entra.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duracion));
        sale.BeginAnimation(OpacityProperty, new DoubleAnimation(0, duracion));
        _titulo.Text = lamina.Titulo;
        _linea.Text = lamina.Linea;
    }
}
