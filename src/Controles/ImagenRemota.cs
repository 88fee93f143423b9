using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AllTv.App.Nucleo;

namespace AllTv.App.Controles;

/// <summary>Una imagen de una dirección http(s) o de un archivo, cargada fuera del hilo de la ventana.</summary>
public sealed class ImagenRemota : Image
{
    /// <summary>Lo ya pedido, por dirección y ancho, para el resto de la ejecución: lo que se rehace no vuelve a bajar ni parpadea.</summary>
    private static readonly Dictionary<(string, int), Task<BitmapImage?>> Cargadas = [];
    private string _url = "";

    /// <summary>0 decodifica a su tamaño.</summary>
    public int AnchoDecodificado { get; set; }

    public string Url
    {
        get => _url;
        set
        {
            value ??= "";
            if (value == _url) return;
            _url = value;
            Source = null;
            // Después del inicializador, que puede poner AnchoDecodificado tras Url; antes de pintar.
            if (value.Length > 0) Dispatcher.InvokeAsync(() => Cargar(value));
        }
    }

    private async Task Cargar(string url)
    {
        int ancho = AnchoDecodificado;
        if (!Cargadas.TryGetValue((url, ancho), out var carga)) Cargadas[(url, ancho)] = carga = Task.Run(async () =>
        {
            try
            {
                byte[] datos = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? await VLiveTv.Http.GetByteArrayAsync(url)
                    : await File.ReadAllBytesAsync(url.StartsWith("file:") ? new Uri(url).LocalPath : url);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (ancho > 0) bitmap.DecodePixelWidth = ancho;
                bitmap.StreamSource = new MemoryStream(datos);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        });
        BitmapImage? imagen = await carga;
        if (imagen == null) Cargadas.Remove((url, ancho));
        // Si mientras tanto pidieron otra, esta ya no vale.
        if (imagen != null && url == _url) Source = imagen;
    }
}
