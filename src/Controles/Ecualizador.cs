/*
 * Draws three small, rounded white bars side by side. While Sonando is true, each bar's height
 * loops between 4 and its own peak at its own period, so the bars move out of step. Sonando is the
 * only switch: setting it starts or clears the animations. The Loaded and Unloaded handlers stop
 * them on unload and restart them on reload if it is still true. Color repaints every bar at once.
 */
namespace AllTv.App.Controles;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

/// <summary>
/// Las tres barritas de «está sonando».
///
/// Anima a mano la propiedad Height de cada barrita mientras suena, y la para al descargarse el control.
/// </summary>
public sealed class Ecualizador : StackPanel
{
    private bool _animando;
    private readonly List<Rectangle> _barras = [];

    public Ecualizador()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Height = 14;

        foreach (var _ in new[] { 0, 1, 2 })
        {
            var barra = new Rectangle
            {
                Width = 3,
                Height = 5,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Margin = new Thickness(0, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Fill = Brushes.White,
            };
            _barras.Add(barra);
            Children.Add(barra);
        }

        // Unloading stops the animations; loading again restarts them while it is still playing.
        Unloaded += (_, _) => Parar();
        Loaded += (_, _) => { if (_animando) Arrancar(); };
    }

    public Brush Color
    {
        get => _barras[0].Fill;
        set { foreach (var barra in _barras) barra.Fill = value; }
    }

    public bool Sonando
    {
        get => _animando;
        set
        {
            // Returning on an unchanged value keeps a repeated true from restarting every bar back
            // at height 4.
            if (_animando == value) return;
            _animando = value;
            if (value) Arrancar();
            else Parar();
        }
    }

    private void Arrancar()
    {
        // Index i pairs each period and peak with _barras[i], so both arrays need at least as many
        // entries as there are bars.
        var periodos = new[] { 0.62, 0.48, 0.78 };
        var alturas = new[] { 13.0, 10.0, 14.0 };
        for (var i = 0; i < _barras.Count; i++)
        {
            var anim = new DoubleAnimation
            {
                From = 4,
                To = alturas[i],
                Duration = TimeSpan.FromSeconds(periodos[i]),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _barras[i].BeginAnimation(HeightProperty, anim);
        }
    }

    private void Parar()
    {
        foreach (var barra in _barras)
        {
            // Passing null removes the running animation. Only after that does the local Height of
            // 5 show, since an active animation overrides it.
            barra.BeginAnimation(HeightProperty, null);
            barra.Height = 5;
        }
    }
}
