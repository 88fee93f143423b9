/*
 * Tests the session, storage, profile, account, guide, episode list and stream URL code, mostly
 * against the shared test server and sometimes against a small server built for one test. A
 * typical test opens a session through Entorno.Abrir, which saves a new profile and logs in. It
 * then checks catalogue caching, movie and series details, how failed logins are told apart,
 * profile and per-profile storage, the limits on saved backgrounds, portal address normalization,
 * expiry and guide progress, archive requests across time zones, and the stream format choice.
 * Tests share the static current session and the storage folder.
 */
using System.Globalization;
using AllTv.App.Nucleo;
using AllTv.Servidor;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AllTv.Tests;

public class NucleoTests
{
    [Fact]
    public async Task UnaSesionBajaElCatalogoLoGuardaYLoReusa()
    {
        var sesion = await Entorno.Abrir();

        Assert.Equal("demo", sesion.Cuenta.Usuario);
        // After opening, the profile is expected to allow ts and then m3u8, in that order.
        Assert.Equal(["ts", "m3u8"], sesion.Perfil.Datos.FormatosPermitidos);
        Assert.Contains(sesion.Catalogo.Canales, c => c.EsRadio);
        Assert.DoesNotContain(sesion.SoloTelevision(), c => c.EsRadio);
        // SoloTelevision drops the radio channels and keeps every other channel.
        Assert.Equal(sesion.Catalogo.Canales.Count(c => !c.EsRadio), sesion.SoloTelevision().Count);
        Assert.Equal(4, sesion.Catalogo.Peliculas.Count);
        Assert.NotEqual(default, sesion.Catalogo.Descargado);

        // Un segundo arranque toma el catálogo guardado en vez de bajarlo.
        Almacen.PrecargarCatalogo(sesion.Perfil.Id);
        var otra = await Sesion.AbrirAsync(sesion.Perfil);
        Assert.Equal(EstadoSesion.Abierta, otra);
        Assert.Equal(sesion.Catalogo.Descargado, Sesion.Actual!.Catalogo.Descargado);
        Assert.Equal(sesion.Catalogo.Series.Count, Sesion.Actual.Catalogo.Series.Count);
    }

    [Fact]
    public async Task LaFichaDeUnaPeliculaTraeGaleriaYTrailer()
    {
        var sesion = await Entorno.Abrir();
        var ficha = await sesion.Api.FichaPeliculaAsync("201");

        Assert.NotNull(ficha);
        Assert.Equal(2, ficha.Galeria.Count);
        // The background is the first gallery image.
        Assert.Equal(ficha.Galeria[0], ficha.Fondo);
        Assert.EndsWith("trailer/201.wav", ficha.Trailer);
        // An unknown movie id gives null, not an exception.
        Assert.Null(await sesion.Api.FichaPeliculaAsync("999"));
    }

    [Fact]
    public async Task LosEpisodiosDeUnaSerieVanPorTemporadaYNumero()
    {
        var sesion = await Entorno.Abrir();
        var serie = sesion.Catalogo.Series.First(s => s.SeriesId == "301");
        var lista = ListaEpisodios.Desde(serie, (await sesion.Api.FichaSerieAsync("301"))!);

        Assert.Equal(["Piloto", "La llave", "Final", "La vuelta", "Tormenta"], lista.Todos.Select(ListaEpisodios.Nombre));
        // The title is the series name plus season and episode, each two digits.
        Assert.Equal("La casa del faro - S01E10", lista.Titulo(lista.Todos[2]));
        Assert.Equal(3, lista.IndiceDe(lista.Todos[3].Episodio.Id));
        // An id not in the list gives -1.
        Assert.Equal(-1, lista.IndiceDe("nada"));
        Assert.Equal(sesion.Api.UrlEpisodio(lista.Todos[0].Episodio.Id, "mp4"), ListaEpisodios.Url(sesion, lista.Todos[0]));
    }

    [Fact]
    public async Task CaducadaRechazadaYSinConexionSeDistinguenYNoAbren()
    {
        // The session is closed first, so the final check shows that none of these failed opens
        // set a current session.
        Sesion.Cerrar();
        Assert.Equal(EstadoSesion.Caducada, await Sesion.AbrirAsync(Entorno.Perfil("vencido", "vencido")));
        Assert.Equal(EstadoSesion.Rechazada, await Sesion.AbrirAsync(Entorno.Perfil("demo", "mala")));
        // Nothing listens on port 1, so the connection fails and the result is SinConexion, not a
        // rejection.
        Assert.Equal(EstadoSesion.SinConexion, await Sesion.AbrirAsync(Entorno.Perfil(portal: "http://127.0.0.1:1")));

        // Una dirección que no es un portal (404 o una página) no es un rechazo; un 401 sí.
        await using var web = await Entorno.Otro(w => w.MapGet("/player_api.php", (string username) => username switch
        {
            "pagina" => Results.Text("<html></html>", "text/html"),
            "cerrado" => Results.StatusCode(401),
            _ => Results.NotFound(),
        }));
        Assert.Equal(EstadoSesion.SinConexion, await Sesion.AbrirAsync(Entorno.Perfil(portal: Programa.Direccion(web))));
        Assert.Equal(EstadoSesion.SinConexion, await Sesion.AbrirAsync(Entorno.Perfil("pagina", portal: Programa.Direccion(web))));
        Assert.Equal(EstadoSesion.Rechazada, await Sesion.AbrirAsync(Entorno.Perfil("cerrado", portal: Programa.Direccion(web))));
        Assert.Null(Sesion.Actual);
    }

    [Fact]
    public void LosPerfilesSeLeenDeNuevoYBorrarQuitaSuCarpeta()
    {
        var uno = Entorno.Perfil();
        var dos = Entorno.Perfil();
        Almacen.Perfiles().First(p => p.Id == uno.Id).Nombre = "cambiado sin guardar";
        // Perfiles reads the stored list again, so changing a returned object without saving it
        // does not last.
        Assert.Equal(uno.Nombre, Almacen.Perfiles().First(p => p.Id == uno.Id).Nombre);

        Almacen.GuardarBanda(uno.Id, [new FondoGuardado { Clave = "movie:1" }]);
        Almacen.GuardarBanda(dos.Id, [new FondoGuardado { Clave = "movie:2" }]);
        Almacen.BorrarPerfil(uno.Id);
        Assert.DoesNotContain(Almacen.Perfiles(), p => p.Id == uno.Id);
        Assert.False(Directory.Exists(Almacen.CarpetaDe(uno.Id)));

        var huerfana = Almacen.CarpetaDe("ya-no-existe");
        Directory.CreateDirectory(huerfana);
        // Deletes folders that belong to no saved profile and keeps the folder of the remaining
        // profile.
        Almacen.LimpiarHuerfanos();
        Assert.False(Directory.Exists(huerfana));
        Assert.True(Directory.Exists(Almacen.CarpetaDe(dos.Id)));
    }

    [Fact]
    public async Task LosFavoritosYElProgresoQuedanGuardadosPorPerfil()
    {
        var sesion = await Entorno.Abrir();
        sesion.AlternarFavorito("movie:201");
        sesion.AlternarFavorito("series:301");
        // A second toggle removes the favourite again.
        sesion.AlternarFavorito("series:301");
        sesion.GuardarProgreso("movie:201", 90, 3600);

        Assert.True(sesion.EsFavorito("movie:201"));
        Assert.False(sesion.EsFavorito("series:301"));
        Assert.Equal((90L, 3600L), sesion.Progreso("movie:201"));
        Assert.Null(sesion.Progreso("movie:202"));
        // Favourites are written to favoritos.json in the profile's own folder.
        var guardados = Almacen.Leer<HashSet<string>>(Path.Combine(Almacen.CarpetaDe(sesion.Perfil.Id), "favoritos.json"));
        Assert.Equal(["movie:201"], guardados!);
    }

    [Fact]
    public void LaBandaSeReemplazaYLosFondosGuardanUnoPorClaveElMasNuevoDelante()
    {
        var perfil = Entorno.Perfil();
        Almacen.GuardarBanda(perfil.Id, [new FondoGuardado { Clave = "movie:1" }, new FondoGuardado { Clave = "movie:2" }]);
        Almacen.GuardarBanda(perfil.Id, [new FondoGuardado { Clave = "movie:3" }]);
        // A second GuardarBanda replaces the band instead of adding to it.
        Assert.Equal(["movie:3"], Almacen.Banda(perfil.Id).Select(f => f.Clave));
        // A new profile starts with an empty band.
        Assert.Empty(Almacen.Banda(Entorno.Perfil().Id));

        for (int i = 0; i < 50; i++) Almacen.AnotarFondo(perfil.Id, new FondoGuardado { Clave = "movie:" + i, Titulo = "v1" });
        Almacen.AnotarFondo(perfil.Id, new FondoGuardado { Clave = "movie:45", Titulo = "v2" });
        var fondos = Almacen.Fondos(perfil.Id);
        // Fifty distinct keys are capped at 40; noting movie:45 again moves it to the front with
        // its new title and does not add a second copy.
        Assert.Equal(40, fondos.Count);
        Assert.Equal(("movie:45", "v2"), (fondos[0].Clave, fondos[0].Titulo));
        Assert.Single(fondos, f => f.Clave == "movie:45");
    }

    [Theory]
    [InlineData("https://tv.ejemplo.com:8443/", "https://tv.ejemplo.com:8443/player_api.php")]
    [InlineData("tv.ejemplo.com : 8080", "http://tv.ejemplo.com:8080/player_api.php")]
    [InlineData("http://tv.ejemplo.com", "http://tv.ejemplo.com/player_api.php")]
    public void ElPortalEscritoDaLaDireccionDeLaApi(string portal, string api)
    {
        // A missing scheme becomes http, spaces around the port colon are dropped, the port is
        // kept and player_api.php is appended.
        Assert.Equal(api, Perfil.DesdeUrl(portal, "u", "c").UrlApi);
    }

    [Fact]
    public void LaCaducidadYElAvanceDeUnProgramaSeLeenBien()
    {
        Assert.Null(new InfoCuenta { FechaExpira = "null" }.Expira);
        // Both "null" and "0" mean no expiry; other values are Unix seconds shown in local time.
        Assert.Null(new InfoCuenta { FechaExpira = "0" }.Expira);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime, new InfoCuenta { FechaExpira = "1700000000" }.Expira);

        Assert.Equal(0, new ProgramaEpg().Progreso);
        var mitad = new ProgramaEpg { Inicio = DateTime.Now.AddMinutes(-30), Fin = DateTime.Now.AddMinutes(30) };
        // A range is used because DateTime.Now moves between building the program and reading its
        // progress; a program with no times gives 0 and one already over gives 1.
        Assert.InRange(mitad.Progreso, 0.49, 0.51);
        Assert.Equal(1, new ProgramaEpg { Inicio = DateTime.Now.AddHours(-2), Fin = DateTime.Now.AddHours(-1) }.Progreso);
    }

    [Fact]
    public async Task LaGuiaLlegaDescifradaYElArchivoSoloEnLoPasado()
    {
        var sesion = await Entorno.Abrir();
        var canal = sesion.Catalogo.Canales.First(c => c.StreamId == "101");
        Assert.True(canal.TieneArchivo);
        Assert.Equal(3, canal.DiasArchivo);

        var ahora = await sesion.Api.EpgAsync(canal);
        Assert.Equal(4, ahora.Count);
        Assert.True(ahora[0].Inicio <= DateTime.Now && DateTime.Now < ahora[0].Fin);
        Assert.Contains(ahora[0].Titulo, new[] { "Telediario", "El tiempo", "Entrevista", "Debate" });

        var tabla = await sesion.Api.ArchivoAsync(canal);
        // Only programs that have already ended may be marked as archived.
        Assert.All(tabla.Where(p => p.TieneArchivo), p => Assert.True(p.Fin <= DateTime.Now));
        Assert.Contains(tabla, p => p.TieneArchivo);

        // Un equipo en otra zona horaria y con otro separador de hora pide el programa que eligió, en la hora del servidor.
        var zona = Environment.GetEnvironmentVariable("TZ");
        var cultura = CultureInfo.CurrentCulture;
        Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
        // Clearing the cache makes the local time zone be read again from the new TZ value.
        TimeZoneInfo.ClearCachedData();
        // This culture formats times with a different separator.
        CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
        try
        {
            var programa = (await sesion.Api.ArchivoAsync(canal)).Last(p => p.TieneArchivo);
            using var http = new HttpClient();
            // Only the status is needed, so the body is not downloaded.
            using var respuesta = await http.GetAsync(sesion.Api.UrlArchivo(canal, programa), HttpCompletionOption.ResponseHeadersRead);
            Assert.True(respuesta.IsSuccessStatusCode);
            // The server-time start is expected to equal the local start converted to UTC.
            Assert.Equal(programa.Inicio.ToUniversalTime(), programa.InicioServidor);
        }
        finally
        {
            // Restored in finally so later tests run with the original zone and culture.
            Environment.SetEnvironmentVariable("TZ", zona);
            TimeZoneInfo.ClearCachedData();
            CultureInfo.CurrentCulture = cultura;
        }
    }

    [Fact]
    public void ElFormatoDelCanalEsElElegidoOElPrimeroPermitido()
    {
        var datos = Perfil.DesdeUrl("http://tv.local", "u", "c");
        var canal = new Canal { StreamId = "7" };
        // With no allowed formats set, the channel URL uses ts; once formats are set the first one
        // is used, and FormaCanal overrides both.
        Assert.Equal("http://tv.local/live/u/c/7.ts", new VLiveTv(datos).UrlCanal(canal));
        datos.FormatosPermitidos = ["m3u8", "ts"];
        Assert.Equal("http://tv.local/live/u/c/7.m3u8", new VLiveTv(datos).UrlCanal(canal));
        datos.FormaCanal = "ts";
        Assert.Equal("http://tv.local/live/u/c/7.ts", new VLiveTv(datos).UrlCanal(canal));
    }
}
