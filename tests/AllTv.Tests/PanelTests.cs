/*
 * xUnit tests that drive the app's panel and cloud code against the test server from Entorno. They
 * cover panel details and notices, code activation, cloud members, syncing favorites and progress
 * between two profiles, ordered uploads, reminders, adult categories, version checks and trailers.
 * The tests share global state: Almacen.Ajustes.Panel, the saved profiles and each profile's
 * "nube.json". Tests that point the panel elsewhere put the old address back afterwards. The
 * discarded reads of Entorno.Servidor run that getter before any panel call is made.
 */
using AllTv.App.Nucleo;
using AllTv.Servidor;
using Microsoft.AspNetCore.Builder;

namespace AllTv.Tests;

public class PanelTests
{
    [Fact]
    public async Task LosDetallesYLosAvisosSinElDescartado()
    {
        _ = Entorno.Servidor;
        var detalles = await PanelApi.DetallesAsync();
        Assert.NotNull(detalles);
        Assert.True(detalles.ListaDnsActiva);
        Assert.Equal(Entorno.Servidor, detalles.Portales.Single().Url);

        // Hiding "n1" is local, so a reloading fetch (true) must still drop it, leaving only "n2"
        // and a count of 1.
        Almacen.OcultarAviso("n1");
        var pendientes = await Avisos.PendientesAsync(true);
        Assert.Equal(["n2"], pendientes.Select(n => n.Id));
        Assert.Equal(1, await Avisos.CuantosAsync());

        // Sin recargar se usa lo ya traído, aunque el panel ya no esté.
        Almacen.Ajustes.Panel = "";
        Assert.Equal(["n2"], (await Avisos.PendientesAsync(false)).Select(n => n.Id));
        // Unlike the cached list, the count drops to 0 once the panel address is empty.
        Assert.Equal(0, await Avisos.CuantosAsync());
        Assert.Null(await PanelApi.DetallesAsync());
        // With no panel, these calls report failure by returning null or Ok false rather than
        // throwing.
        Assert.False((await Nube.MiembrosAsync("DEMO1234")).Ok);
    }

    [Fact]
    public async Task UnCodigoConocidoDaSuPortalYUnoDesconocidoNada()
    {
        // Worked example: " demo-1234 " is expected back as the code "DEMO1234", trimmed,
        // uppercased and without the hyphen, with login type "codigo" and user "demo".
        var perfil = await PanelApi.ActivarAsync(" demo-1234 ");
        Assert.NotNull(perfil);
        Assert.Equal(("codigo", "DEMO1234", "demo"), (perfil.TipoLogin, perfil.Codigo, perfil.Usuario));
        Assert.Equal(Entorno.Servidor, perfil.UrlBase);
        Assert.Null(await PanelApi.ActivarAsync("NOEXISTE"));
    }

    [Fact]
    public async Task UnMiembroSeCreaRenombraYBorra()
    {
        _ = Entorno.Servidor;
        // The code is given in lowercase here and uppercase below, and both must reach the same
        // member. No Id is sent, so one must be assigned.
        var creado = await Nube.GuardarMiembroAsync("demo1234", new MiembroNube { Nombre = "Ana", Avatar = 3 });
        Assert.True(creado.Ok);
        var id = creado.Valor!.Id;
        Assert.NotEmpty(id);

        // Sending the Id just assigned updates that member instead of creating another.
        var renombrado = await Nube.GuardarMiembroAsync("DEMO1234", new MiembroNube { Id = id, Nombre = "Ana M.", Avatar = 5 });
        Assert.Equal(("Ana M.", 5), (renombrado.Valor!.Nombre, renombrado.Valor.Avatar));

        Assert.True((await Nube.BorrarMiembroAsync("DEMO1234", id)).Ok);
        var miembros = await Nube.MiembrosAsync("DEMO1234");
        // A deleted member stays in the list and is only flagged Borrado.
        Assert.True(miembros.Valor!.Single(m => m.Id == id).Borrado);

        var ajeno = await Nube.MiembrosAsync("NOEXISTE");
        Assert.Equal((false, 404), (ajeno.Ok, ajeno.Estado));
    }

    /// <summary>
    /// Simulates two devices: one new cloud member and two local profiles linked to it with the
    /// same code. The changes are made on the list from Almacen.Perfiles and saved back, and the
    /// returned profiles come from that saved list.
    /// </summary>
    private static async Task<(PerfilGuardado, PerfilGuardado)> DosAparatos()
    {
        _ = Entorno.Servidor;
        var miembro = (await Nube.GuardarMiembroAsync("DEMO1234", new MiembroNube { Nombre = "Luis" })).Valor!;
        var aqui = Entorno.Perfil();
        var alli = Entorno.Perfil();
        var todos = Almacen.Perfiles();
        foreach (var p in todos.Where(p => p.Id == aqui.Id || p.Id == alli.Id))
        {
            p.NubeMiembro = miembro.Id;
            p.Datos.Codigo = "DEMO1234";
        }
        Almacen.GuardarPerfiles(todos);
        return (todos.First(p => p.Id == aqui.Id), todos.First(p => p.Id == alli.Id));
    }

    [Fact]
    public async Task UnFavoritoDeUnAparatoLlegaAlOtro()
    {
        var (aqui, alli) = await DosAparatos();
        await Sesion.AbrirAsync(aqui);
        Sesion.Actual!.AlternarFavorito("movie:202");
        Sesion.Actual.AlternarEmisora(new EmisoraRadio { Id = "151", Nombre = "Radio Clásica" });
        // Waits until this profile's pending queue in "nube.json" is empty, so its uploads have
        // finished before the other profile downloads.
        await Entorno.Esperar(() => Almacen.DelPerfil<EstadoNube>(aqui.Id, "nube.json").Pendientes.Count == 0);

        Assert.True(await Nube.BajarAsync(alli));
        await Sesion.AbrirAsync(alli);
        Assert.True(Sesion.Actual!.EsFavorito("movie:202"));
        Assert.Equal("Radio Clásica", Sesion.Actual.EmisorasFavoritas().Single().Nombre);
        // After a download, the other profile's state records a Desde mark greater than 0.
        Assert.True(Almacen.DelPerfil<EstadoNube>(alli.Id, "nube.json").Desde > 0);
    }

    [Fact]
    public async Task LoPendienteSeQuedaSinPanelYSubeDespues()
    {
        var (aqui, alli) = await DosAparatos();
        var panel = Almacen.Ajustes.Panel;
        await Sesion.AbrirAsync(aqui);
        // Port 1 on loopback is unreachable, so uploads fail and the changes stay pending.
        Almacen.Ajustes.Panel = "http://127.0.0.1:1/";
        Sesion.Actual!.GuardarProgreso("movie:201", 10, 100);
        Sesion.Actual.GuardarProgreso("movie:201", 20, 100);
        Assert.False(await Nube.SubirAsync(aqui));
        var pendientes = Almacen.DelPerfil<EstadoNube>(aqui.Id, "nube.json").Pendientes;
        // Two saves for the same key collapse into one pending entry that holds the latest value,
        // 20 seconds.
        Assert.Equal(20, pendientes.Single().Value.Segundos);

        Almacen.Ajustes.Panel = panel;
        Nube.SubirAntesDeSalir();
        // SubirAntesDeSalir runs synchronously, and the test expects it to empty the same
        // collection object read above.
        Assert.Empty(pendientes);
        await Nube.BajarAsync(alli);
        await Sesion.AbrirAsync(alli);
        Assert.Equal((20L, 100L), Sesion.Actual!.Progreso("movie:201"));
    }

    [Fact]
    public async Task LasSubidasDeUnPerfilVanDeUnaEnUnaYEnOrden()
    {
        // Un panel que tarda con el primer cambio: si el segundo saliera sin esperarlo, llegaría antes.
        var llegados = new List<bool>();
        // A separate server whose changes endpoint holds the first, non-delete change for 400 ms.
        // The lock guards the list in case requests overlap.
        await using var panel = await Entorno.Otro(w => w.MapPost("/nube/{codigo}/{miembro}/cambios", async (List<CambioNube> cambios) =>
        {
            if (!cambios.Single().Borrar) await Task.Delay(400);
            lock (llegados) llegados.Add(cambios.Single().Borrar);
            return cambios.Count;
        }));
        // An in-memory profile with member "m1" that is never saved through Almacen.
        var perfil = new PerfilGuardado { Id = Guid.NewGuid().ToString("N"), NubeMiembro = "m1", Datos = new Perfil { Codigo = "DEMO1234" } };
        var anterior = Almacen.Ajustes.Panel;
        Almacen.Ajustes.Panel = Programa.Direccion(panel);
        try
        {
            Nube.Anotar(perfil, new CambioNube { Tipo = "favorito", Clave = "movie:201" });
            Nube.Anotar(perfil, new CambioNube { Tipo = "favorito", Clave = "movie:201", Borrar = true });
            await Entorno.Esperar(() => Almacen.DelPerfil<EstadoNube>(perfil.Id, "nube.json").Pendientes.Count == 0);
            // [false, true] shows that the delete was sent only after the delayed add had been
            // answered.
            Assert.Equal([false, true], llegados);
        }
        finally { Almacen.Ajustes.Panel = anterior; }
    }

    [Fact]
    public void UnRecordatorioAvisaUnaVezYLosViejosSeOlvidan()
    {
        var avisados = new List<string>();
        // A named local function, so the same handler can be removed in the finally block.
        void Anotar(Recordatorio r) => avisados.Add(r.Programa);
        Recordatorios.Toca += Anotar;
        try
        {
            // Cases: "Pronto" starts in 3 minutes and should fire, "Luego" starts in an hour and
            // should not, and "Ayer" is in the past and should be dropped.
            Recordatorios.Agregar(new Recordatorio { Programa = "Pronto", CanalId = "101", Empieza = DateTime.Now.AddMinutes(3) });
            Recordatorios.Agregar(new Recordatorio { Programa = "Luego", CanalId = "101", Empieza = DateTime.Now.AddHours(1) });
            Recordatorios.Agregar(new Recordatorio { Programa = "Ayer", CanalId = "101", Empieza = DateTime.Now.AddDays(-1) });
            Recordatorios.Revisar();
            // A second check must not fire "Pronto" again.
            Recordatorios.Revisar();

            Assert.Equal(["Pronto"], avisados);
            Assert.DoesNotContain(Recordatorios.Todos(), r => r.Programa == "Ayer");
            var luego = Recordatorios.Todos().Single(r => r.Programa == "Luego");
            // Puesto finds a reminder by channel and start time.
            Assert.True(Recordatorios.Puesto("101", luego.Empieza));
            Recordatorios.Quitar(luego.Id);
            Assert.False(Recordatorios.Puesto("101", luego.Empieza));
        }
        finally { Recordatorios.Toca -= Anotar; }
    }

    [Fact]
    public void LasCategoriasDeAdultosSeReconocen()
    {
        // Matching ignores case and also recognizes "ADULT" and "+18".
        Assert.True(Adultos.EsCategoria("Adultos XXX"));
        Assert.True(Adultos.EsCategoria("ADULT"));
        Assert.True(Adultos.EsCategoria("Cine +18"));
        Assert.False(Adultos.EsCategoria("Deportes"));
    }

    [Fact]
    public async Task LaVersionDelPanelSeComparaConLaDelPrograma()
    {
        _ = Entorno.Servidor;
        var ultima = await Actualizaciones.UltimaAsync();
        // The panel reports 1.1.0, which counts as newer. The current version (text "1.0.0") and
        // 0.9.12 do not.
        Assert.Equal(new Version(1, 1, 0), ultima!.Value.Version);
        Assert.True(Actualizaciones.EsNueva(ultima.Value.Version));
        Assert.False(Actualizaciones.EsNueva(Actualizaciones.Actual));
        Assert.False(Actualizaciones.EsNueva(new Version(0, 9, 12)));
        Assert.Equal("1.0.0", Actualizaciones.Texto(Actualizaciones.Actual));
    }

    [Fact]
    public async Task UnTrailerDirectoSeDaTalCualYSinTrailerNada()
    {
        await Entorno.Abrir();
        // A direct trailer comes back as its own address. Items without one, movies or series,
        // give null.
        Assert.EndsWith("trailer/201.wav", await Trailers.DireccionAsync("movie:201"));
        Assert.Null(await Trailers.DireccionAsync("movie:202"));
        Assert.Null(await Trailers.DireccionAsync("series:302"));
        Assert.Null(await Trailers.SubtituloAsync(Entorno.Servidor + "trailer/201.wav"));
        Trailers.Guardar();
        // Guardar writes "trailers.json" in Almacen.Carpeta, and it must include the key looked up
        // above.
        Assert.Contains("movie:201", File.ReadAllText(Path.Combine(Almacen.Carpeta, "trailers.json")));
    }
}
