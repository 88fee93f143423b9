/*
 * Builds a round profile badge: a circle filled with a color picked from a fixed palette by the
 * avatar number, showing the first letter of the name in upper case, or "?" when the name is null
 * or blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AllTv.App.Controles;

/// <summary>El círculo de color con la inicial de un perfil.</summary>
public static class AvatarPerfil
{
    /// <summary>
    /// ColorDe wraps any avatar into this array's length, so adding, removing or reordering entries
    /// changes the color that an existing avatar number shows.
    /// </summary>
    public static readonly Color[] Colores =
    {
        Color.FromRgb(229, 112, 26),
        Color.FromRgb(74, 140, 230),
        Color.FromRgb(75, 170, 107),
        Color.FromRgb(200, 70, 90),
        Color.FromRgb(140, 107, 230),
        Color.FromRgb(40, 160, 170),
        Color.FromRgb(210, 170, 40),
        Color.FromRgb(110, 116, 128),
    };

    /// <summary>Cualquier número, negativo incluido, cae en uno de los colores.</summary>
    public static int ColorDe(int avatar) => ((avatar % Colores.Length) + Colores.Length) % Colores.Length;

    /// <summary>
    /// Worked index with the eight colors: avatar -3 gives -3 % 8 = -3, plus 8 is 5, and 5 % 8
    /// stays 5. Avatar 11 gives 3.
    /// </summary>
    public static Border Crear(int avatar, string nombre, double tamano)
    {
        var limpio = (nombre ?? "").Trim();
        // A corner radius of half the size turns the square Border into a circle.
        return new Border
        {
            Width = tamano,
            Height = tamano,
            CornerRadius = new CornerRadius(tamano / 2),
            Background = new SolidColorBrush(Colores[ColorDe(avatar)]),
            BorderBrush = Brushes.Transparent,
            Child = new TextBlock
            {
                Text = limpio.Length > 0 ? limpio[..1].ToUpperInvariant() : "?",
                FontSize = tamano * 0.45,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
