using System.Windows.Media;

namespace AllTv.App.Controles;

/// <summary>
/// Ayuda de las categorías: letra y color de la burbuja.
/// </summary>
public static class CategoriaVisual
{
    // Tonos con cuerpo y distintos entre sí para repartir entre unas y otras. Un mismo nombre siempre da el mismo tono,
    // de modo que una categoría se reconoce a simple vista.
    private static readonly Color[] Tonos =
    {
        Color.FromRgb(230, 74, 74),    // rojo
        Color.FromRgb(240, 138, 36),   // naranja
        Color.FromRgb(232, 192, 58),   // oro
        Color.FromRgb(75, 192, 107),   // verde
        Color.FromRgb(52, 179, 196),   // turquesa
        Color.FromRgb(74, 140, 230),   // azul
        Color.FromRgb(140, 107, 230),  // violeta
        Color.FromRgb(217, 90, 196),   // magenta
    };

    /// <summary>El color de la burbuja de una categoría. Determinista: por el nombre, no por la posición.</summary>
    public static Brush ColorDe(string nombre)
    {
        // Start at zero so an empty name hashes to 0 and always gets the first tone.
        var hash = 0;
        foreach (var c in nombre)
        {
            // Masking to 31 bits keeps the hash non-negative after int overflow, so the modulo
            // below never yields a negative index.
            hash = ((hash * 31) + c) & 0x7fffffff;
        }

        // Example: "A" is 65, 65 % 8 = 1, giving the second tone.
        return new SolidColorBrush(Tonos[hash % Tonos.Length]);
    }

    /// <summary>La letra de la burbuja: la primera letra o cifra del nombre, sin contar símbolos.</summary>
    public static string InicialDe(string nombre)
    {
        // Whitespace, symbols and punctuation are skipped until the first letter or digit.
        var texto = nombre.TrimStart();
        foreach (var c in texto)
        {
            if (char.IsLetterOrDigit(c))
            {
                return char.ToUpperInvariant(c).ToString();
            }
        }

        // A name with no letter or digit gets a placeholder instead of an empty badge.
        return "?";
    }
}
