/*
 * Builds a left-aligned footer with the current version in grey, followed by an underlined grey
 * link. The link turns white under the mouse, and on left-button release it awaits
 * VentanaActualizacion.RevisarAMano.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AllTv.App.Nucleo;
using AllTv.App.Vistas;

// El pie común de las pantallas de datos: la versión y la comprobación de actualizaciones.
//
// La comprobación se lanza a mano, al pulsar el enlace.
namespace AllTv.App.Controles;

public sealed class EnlaceVersion : StackPanel
{
    public EnlaceVersion()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Bottom;

        // This one brush colours both texts and is what MouseLeave restores on the link.
        var gris = new SolidColorBrush(Color.FromRgb(0x8a, 0x8f, 0x98));

        // The separator is part of this text, so the link sits right after the version.
        Children.Add(new TextBlock
        {
            Text = "Versión " + Actualizaciones.Texto(Actualizaciones.Actual) + "  ·  ",
            FontSize = 14,
            Foreground = gris,
        });

        var enlace = new TextBlock
        {
            Text = "Buscar actualizaciones",
            FontSize = 14,
            Foreground = gris,
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = Cursors.Hand,
        };
        enlace.MouseEnter += (_, _) => enlace.Foreground = Brushes.White;
        enlace.MouseLeave += (_, _) => enlace.Foreground = gris;
        enlace.MouseLeftButtonUp += async (_, _) => await VentanaActualizacion.RevisarAMano();

        Children.Add(enlace);
    }
}
