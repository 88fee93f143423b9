/*
 * Sets up the environment shared by all tests: before any test code runs, a fresh temporary folder
 * becomes XDG_CONFIG_HOME, and the first read of Servidor starts the test server once on a free
 * port and stores its address as the panel. Test parallelization is off because the tests share
 * static state such as stored settings, the current session and the download list. Esperar is the
 * polling helper the asynchronous tests use.
 */
using System.Runtime.CompilerServices;
using AllTv.App.Nucleo;
using AllTv.Servidor;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllTv.Tests;

/// <summary>Almacen en una carpeta temporal y el servidor de pruebas en 127.0.0.1, una vez para todos.</summary>
internal static class Entorno
{
    /// <summary>
    /// A module initializer runs before any other code in the test assembly, so the variable is set
    /// before anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Preparar()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "alltv-pruebas-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", carpeta);
    }

    private static readonly Lazy<string> Direccion = new(() =>
    {
        // Port 0 lets the system pick a free port, and Programa.Direccion reads back the address
        // actually bound.
        var app = Programa.Crear(["--urls", "http://127.0.0.1:0"]);
        // Lazy's default thread-safe mode ensures this blocking start happens once for all tests.
        app.StartAsync().GetAwaiter().GetResult();
        return Programa.Direccion(app);
    });

    /// <summary>La dirección del servidor, ya puesta como panel.</summary>
    public static string Servidor
    {
        get
        {
            Almacen.Ajustes.Panel = Direccion.Value;
            return Direccion.Value;
        }
    }

    /// <summary>
    /// Creates a profile with a new id, using the test server unless a portal is given, and appends
    /// it to the saved profile list.
    /// </summary>
    public static PerfilGuardado Perfil(string usuario = "demo", string clave = "demo", string portal = "")
    {
        var perfil = new PerfilGuardado
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = usuario,
            Datos = App.Nucleo.Perfil.DesdeUrl(portal.Length > 0 ? portal : Servidor, usuario, clave),
        };
        var todos = Almacen.Perfiles();
        todos.Add(perfil);
        Almacen.GuardarPerfiles(todos);
        return perfil;
    }

    public static async Task<Sesion> Abrir()
    {
        var estado = await Sesion.AbrirAsync(Perfil());
        Assert.Equal(EstadoSesion.Abierta, estado);
        return Sesion.Actual!;
    }

    /// <summary>Otro servidor en 127.0.0.1, con sólo las rutas que da la prueba.</summary>
    public static async Task<WebApplication> Otro(Action<WebApplication> rutas)
    {
        var web = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        rutas(web);
        await web.StartAsync();
        return web;
    }

    /// <summary>
    /// Polls every 50 ms and checks the condition before the deadline, so a condition that turns
    /// true on the last poll still passes.
    /// </summary>
    public static async Task Esperar(Func<bool> condicion, int segundos = 15)
    {
        var limite = DateTime.Now.AddSeconds(segundos);
        while (!condicion())
        {
            if (DateTime.Now > limite) throw new TimeoutException("No llegó a pasar a tiempo");
            await Task.Delay(50);
        }
    }
}
