using System.Collections.Generic;
using System.Windows.Controls;
using AllTv.App.Vistas;

namespace AllTv.App;

/// <summary>
/// Cambia la pantalla de dentro y guarda por dónde se ha ido, para el botón atrás del mando.
/// </summary>
public static class Navegador
{
    private static readonly Stack<UserControl> Pila = new();
    private static ContentControl? _hueco;
    private static VentanaPrincipal? _ventana;

    public static void Enlazar(VentanaPrincipal ventana, ContentControl hueco)
    {
        _ventana = ventana;
        _hueco = hueco;
    }

    public static VentanaPrincipal? Ventana => _ventana;

    /// <summary>La pantalla que se está viendo ahora mismo.</summary>
    public static UserControl? Actual => _hueco?.Content as UserControl;

    /// <summary>Pantalla nueva, y atrás vuelves a la de antes.</summary>
    public static void Ir(UserControl pantalla)
    {
        if (_hueco == null) return;
        // Only a UserControl is pushed; anything else in the slot is dropped from history.
        if (_hueco.Content is UserControl anterior) Pila.Push(anterior);
        _hueco.Content = pantalla;
        _ventana?.RevisarBarraRadio();
    }

    /// <summary>Pantalla nueva y el camino anterior se corta: no se vuelve a la selección de usuario.</summary>
    public static void Reemplazar(UserControl pantalla)
    {
        if (_hueco == null) return;
        // The history is cleared so Atras cannot return to the profile pick.
        Pila.Clear();
        _hueco.Content = pantalla;
        _ventana?.RevisarBarraRadio();
    }

    /// <returns>si había a dónde volver</returns>
    public static bool Atras()
    {
        if (_hueco == null) return false;

        // Pantallazos abiertos por encima: lo primero es cerrarlos, también en la primera pantalla.
        if (_hueco.Content is IPantallaConAtras arriba && arriba.ManejaAtras()) return true;
        if (Pila.Count == 0) return false;

        UserControl anterior = Pila.Pop();
        _hueco.Content = anterior;
        // La que vuelve se entera, para re-pintarse.
        if (anterior is IPantallaQueVuelve queVuelve) queVuelve.AlVolver();
        _ventana?.RevisarBarraRadio();
        return true;
    }

    public static void Aviso(string texto) => _ventana?.MostrarAviso(texto);
}
