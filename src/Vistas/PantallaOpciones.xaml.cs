using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AllTv.App.Nucleo;

namespace AllTv.App.Vistas;

/// <summary>
/// Opciones. Opciones / Xtream-Source / Activation-Code / Users /
/// Downloads / Terms y condiciones (es).
/// </summary>
public partial class PantallaOpciones : UserControl
{
    public PantallaOpciones()
    {
        InitializeComponent();
    }

    // "Xtream Source" vuelve a la lista de Usuarios.
    private void AlPulsarXtream(object remitente, RoutedEventArgs e) => Navegador.Atras();

    // "Código de activación" (Codigoactivacion).
    private void AlPulsarCodigo(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaPerfilCodigo());

    // "Usuarios" (Users).
    private void AlPulsarUsuarios(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaUsuarios(false));

    // "Descargas" (Downloads).
    private void AlPulsarDescargas(object remitente, RoutedEventArgs e) => Navegador.Ir(new PantallaDescargas());

    // "Terms y condiciones" abre la web del proveedor en el navegador.
    private async void AlPulsarTerminos(object remitente, MouseButtonEventArgs e)
    {
        // Web can be missing when the details are null or carry no address. Falling back to an
        // empty string lets one check cover both cases.
        var detalles = await PanelApi.DetallesAsync();
        var web = detalles?.Web ?? "";
        if (string.IsNullOrWhiteSpace(web))
        {
            Navegador.Aviso("No está disponible ahora mismo");
            return;
        }
        // Any failure to launch is turned into a notice. An exception escaping this async void
        // handler would otherwise reach the dispatcher.
        try
        {
            // UseShellExecute must be true so the address opens in the default browser. With it
            // false, Process.Start would try to run the address as an executable.
            Process.Start(new ProcessStartInfo(web) { UseShellExecute = true });
        }
        catch
        {
            Navegador.Aviso("No se pudo abrir el navegador");
        }
    }
}
