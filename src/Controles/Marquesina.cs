/*
 * Shows one line of text clipped to the control's width. When the text is wider than the control,
 * it slides left and back in an endless loop. The text sits on a Canvas so it keeps its natural
 * width, and a TranslateTransform moves it. Mover rebuilds the animation whenever the size or the
 * text changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AllTv.App.Controles;

/// <summary>Una línea de texto que, si no cabe, pasa de lado a lado.</summary>
public sealed class Marquesina : Control
{
    private readonly TextBlock _texto = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TranslateTransform _corrimiento = new();

    public Marquesina()
    {
        // Hides the part of the text that is outside the control while it slides.
        ClipToBounds = true;
        _texto.RenderTransform = _corrimiento;
        var lienzo = new Canvas { Height = 18 };
        lienzo.Children.Add(_texto);
        // Because the canvas is attached with AddVisualChild, the two overrides below are what let
        // WPF find it for layout and rendering.
        AddVisualChild(lienzo);
        _lienzo = lienzo;
        SizeChanged += (_, _) => Mover();
    }

    private readonly Canvas _lienzo;

    public string Texto
    {
        get => _texto.Text;
        set
        {
            if (_texto.Text == (value ?? "")) return;
            _texto.Text = value ?? "";
            // Deferred to Loaded priority so that layout has measured the new text before Mover
            // reads its ActualWidth.
            Dispatcher.BeginInvoke(Mover, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _lienzo;

    protected override Size MeasureOverride(Size disponible)
    {
        // Measuring with infinite space gives the text's full width, which Mover compares against
        // the control's width.
        _texto.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _lienzo.Height = _texto.DesiredSize.Height;
        _lienzo.Measure(disponible);
        // Takes the available width when it is finite, so the control never grows to fit long
        // text.
        return new Size(double.IsInfinity(disponible.Width) ? _texto.DesiredSize.Width : disponible.Width, _texto.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _lienzo.Arrange(new Rect(final));
        return final;
    }

    private void Mover()
    {
        // Removes the running animation first, so the X value can be reset to 0 and a new loop can
        // start from the left.
        _corrimiento.BeginAnimation(TranslateTransform.XProperty, null);
        _corrimiento.X = 0;
        double sobra = _texto.ActualWidth - ActualWidth;
        // Worked example: text 250 wide in a 190-wide control leaves 60 over, so the pass takes 2
        // s. X stays 0 until 2 s, reaches -60 at 4 s, holds until 6 s, returns to 0 at 8 s, then
        // the loop repeats.
        if (sobra <= 0 || ActualWidth <= 0) return;
        // Unos 30 píxeles por segundo, con una pausa en cada punta.
        var ida = TimeSpan.FromSeconds(sobra / 30);
        var animacion = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        animacion.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2))));
        animacion.KeyFrames.Add(new LinearDoubleKeyFrame(-sobra, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2) + ida)));
        animacion.KeyFrames.Add(new LinearDoubleKeyFrame(-sobra, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4) + ida)));
        animacion.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4) + ida + ida)));
        _corrimiento.BeginAnimation(TranslateTransform.XProperty, animacion);
    }
}
