/*
 * Tests for the Descargas download manager against the local test server from Entorno: one
 * download runs while the next waits, the same key is not queued twice, a missing file is
 * downloaded again, cancelled downloads can be retried, a half-written file is resumed, a 404
 * fails with its reason, and removal deletes the file only on request. All tests share the static
 * Descargas list and the storage folder, and Fin polls a download until it reaches an end state.
 * Completo is compared with files for several ids, so the tests expect the server to send the same
 * bytes for each.
 */
using AllTv.App.Nucleo;

namespace AllTv.Tests;

public class DescargasTests
{
    /// <summary>
    /// Reading Entorno.Servidor also sets the stored panel address, so every URL built here points
    /// at the running test server.
    /// </summary>
    private static string Url(string id) => Entorno.Servidor + $"movie/demo/demo/{id}.mp4";

    private static Descarga Una(string id) => Descargas.Todas().First(d => d.Id == id);

    /// <summary>
    /// Any state other than Esperando or Descargando counts as finished, so this returns on
    /// Terminada, Cancelada or Fallida alike and times out after Esperar's default limit.
    /// </summary>
    private static Task Fin(string id) => Entorno.Esperar(() => Una(id).Estado is not (EstadoDescarga.Esperando or EstadoDescarga.Descargando));

    private static byte[] Completo()
    {
        using var http = new HttpClient();
        return http.GetByteArrayAsync(Url("203")).Result;
    }

    [Fact]
    public async Task UnaDescargaTerminaConElArchivoEnteroYOtraEsperaSuTurno()
    {
        var primera = Descargas.Agregar("movie:201", "La montaña", "", Url("201"));
        var segunda = Descargas.Agregar("movie:202", "Río abajo", "", Url("202"));
        // The first added download starts at once while the second is queued, so only one runs at
        // a time.
        Assert.Equal(EstadoDescarga.Descargando, Una(primera.Id).Estado);
        Assert.Equal(EstadoDescarga.Esperando, Una(segunda.Id).Estado);
        // Adding a key that is already listed returns the existing entry, not a new one.
        Assert.Same(primera, Descargas.Agregar("movie:201", "La montaña", "", Url("201")));

        await Fin(primera.Id);
        await Fin(segunda.Id);
        Assert.Equal(EstadoDescarga.Terminada, Una(primera.Id).Estado);
        Assert.Equal(Completo(), File.ReadAllBytes(Descargas.ArchivoDe("movie:201")));
        // Progreso is a fraction, and 1 means the whole file arrived.
        Assert.Equal(1, Una(primera.Id).Progreso);

        File.Delete(Una(segunda.Id).Archivo);
        // ArchivoDe gives an empty string once the file on disk is gone, and also for a key never
        // downloaded, as with movie:999 below.
        Assert.Equal("", Descargas.ArchivoDe("movie:202"));
        // Sin su archivo, se baja otra vez.
        var otra = Descargas.Agregar("movie:202", "Río abajo", "", Url("202"));
        Assert.NotEqual(segunda.Id, otra.Id);
        await Fin(otra.Id);
        Assert.Equal(Completo(), File.ReadAllBytes(Descargas.ArchivoDe("movie:202")));
        Assert.Equal("", Descargas.ArchivoDe("movie:999"));
    }

    [Fact]
    public async Task CanceladaSeReintentaYTermina()
    {
        var primera = Descargas.Agregar("series:3010101", "Piloto", "", Entorno.Servidor + "series/demo/demo/3010101.mp4");
        var segunda = Descargas.Agregar("series:3010102", "La llave", "", Entorno.Servidor + "series/demo/demo/3010102.mp4");
        // The waiting download is cancelled before the active one, so cancelling works in both
        // states.
        Descargas.Cancelar(segunda.Id);
        Descargas.Cancelar(primera.Id);
        await Fin(primera.Id);
        Assert.Equal(EstadoDescarga.Cancelada, Una(primera.Id).Estado);
        Assert.Equal(EstadoDescarga.Cancelada, Una(segunda.Id).Estado);

        // Reintentar restarts a cancelled entry, which must then reach the full server length.
        Descargas.Reintentar(segunda.Id);
        await Fin(segunda.Id);
        Assert.Equal(EstadoDescarga.Terminada, Una(segunda.Id).Estado);
        Assert.Equal(Completo().Length, new FileInfo(Una(segunda.Id).Archivo).Length);
    }

    [Fact]
    public async Task TrasReiniciarSigueDesdeElArchivoAMedias()
    {
        var d = Descargas.Agregar("movie:203", "El último tren", "", Url("203"));
        await Fin(d.Id);
        var completo = Completo();
        // Como si el programa se hubiera cerrado a mitad: la mitad del archivo, con marca propia.
        var mitad = completo.Take(completo.Length / 2).Select(_ => (byte)'X').ToArray();
        File.WriteAllBytes(d.Archivo, mitad);
        d.Estado = EstadoDescarga.Descargando;
        // Saving the list with the entry marked Descargando and then reloading it gives the
        // persisted state a closed program would leave.
        Almacen.Escribir(Path.Combine(Almacen.Carpeta, "descargas.json"), Descargas.Todas());
        Descargas.Cargar();

        Descargas.Reanudar();
        // Called twice; the checks below still expect one intact file, not a doubled or restarted
        // one.
        Descargas.Reanudar();
        await Fin(d.Id);
        var bajado = File.ReadAllBytes(Una(d.Id).Archivo);
        Assert.Equal(EstadoDescarga.Terminada, Una(d.Id).Estado);
        Assert.Equal(mitad, bajado.Take(mitad.Length));
        // The 'X' half is untouched and the rest matches the server, so resuming continues from
        // the file's current length.
        Assert.Equal(completo.Skip(mitad.Length), bajado.Skip(mitad.Length));
    }

    [Fact]
    public async Task UnaDireccionQueNoExisteFallaConSuMotivo()
    {
        var d = Descargas.Agregar("movie:999", "No está", "", Url("999"));
        await Fin(d.Id);
        Assert.Equal(EstadoDescarga.Fallida, Una(d.Id).Estado);
        // The error text carries the HTTP status code.
        Assert.Contains("404", Una(d.Id).Error);
    }

    [Fact]
    public async Task QuitarBorraElArchivoSoloSiSePide()
    {
        var guarda = Descargas.Agregar("episode:a", "Guarda", "", Entorno.Servidor + "series/demo/demo/3020101.mp4");
        var borra = Descargas.Agregar("episode:b", "Borra", "", Entorno.Servidor + "series/demo/demo/3020102.mp4");
        await Fin(guarda.Id);
        await Fin(borra.Id);

        // The second argument decides whether the file on disk is deleted along with the entry.
        Descargas.Quitar(guarda.Id, false);
        Descargas.Quitar(borra.Id, true);
        Assert.DoesNotContain(Descargas.Todas(), d => d.Id == guarda.Id || d.Id == borra.Id);
        Assert.True(File.Exists(guarda.Archivo));
        Assert.False(File.Exists(borra.Archivo));

        // Quitada mientras baja: el archivo a medias se va cuando se corta.
        var bajando = Descargas.Agregar("episode:c", "A medias", "", Entorno.Servidor + "series/demo/demo/3020101.mp4");
        // Waits for some bytes to arrive, so the removal below hits a download in progress.
        await Entorno.Esperar(() => bajando.Bytes > 0);
        Descargas.Quitar(bajando.Id, true);
        // The test keeps its own reference, which still changes to Cancelada, and the partial file
        // disappears only after the transfer stops.
        await Entorno.Esperar(() => bajando.Estado == EstadoDescarga.Cancelada && !File.Exists(bajando.Archivo));
    }

    [Fact]
    public void ElTamanoSeLeeCorto()
    {
        Assert.Equal("0 B", Descargas.Tamano(0));
        // Units step by 1024: 1536 / 1024 = 1.5 KB.
        Assert.Equal("1.5 KB", Descargas.Tamano(1536));
        // 700 MB is shown without a decimal, while 2 GB below keeps ".0".
        Assert.Equal("700 MB", Descargas.Tamano(700L * 1024 * 1024));
        Assert.Equal("2.0 GB", Descargas.Tamano(2L * 1024 * 1024 * 1024));
    }
}
