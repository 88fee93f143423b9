using System.Windows;
using System.Windows.Media;

namespace AllTv.App.Controles;

/// <summary>
/// Dibuja la Geometry del recurso que nombra Clave, del color de Color. Sin geometría para esa
/// clave no dibuja nada: el dibujo de los iconos no viene con el programa.
/// </summary>
public sealed class Icono : FrameworkElement
{
    private string _clave = "";
    private Brush _color = Brushes.White;

    public string Clave
    {
        get => _clave;
        set { _clave = value ?? ""; InvalidateVisual(); }
    }

    public Brush Color
    {
        get => _color;
        set { _color = value; InvalidateVisual(); }
    }

    protected override Size MeasureOverride(Size disponible) =>
        new(Math.Min(24, disponible.Width), Math.Min(24, disponible.Height));

    protected override void OnRender(DrawingContext dc)
    {
        if (_clave.Length == 0 || TryFindResource(_clave) is not Geometry dibujo || dibujo.Bounds.IsEmpty) return;
        var caja = dibujo.Bounds;
        double escala = Math.Min(ActualWidth / caja.Width, ActualHeight / caja.Height);
        if (double.IsNaN(escala) || double.IsInfinity(escala) || escala <= 0) return;
        dc.PushTransform(new TranslateTransform((ActualWidth - caja.Width * escala) / 2, (ActualHeight - caja.Height * escala) / 2));
        dc.PushTransform(new ScaleTransform(escala, escala));
        dc.PushTransform(new TranslateTransform(-caja.X, -caja.Y));
        dc.DrawGeometry(_color, null, dibujo);
        dc.Pop(); dc.Pop(); dc.Pop();
    }
}
