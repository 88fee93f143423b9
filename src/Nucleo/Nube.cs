using System.Net.Http;
using System.Net.Http.Json;

namespace AllTv.App.Nucleo;

/// <summary>
/// Los perfiles de un código, y sus favoritos, avances y radios, compartidos entre aparatos por el panel.
/// </summary>
public static class Nube
{
    private const string Archivo = "nube.json";
    /// <summary>Una subida a la vez por perfil: el panel recibe los cambios en el orden en que se anotaron.</summary>
    private static readonly Dictionary<string, SemaphoreSlim> Turnos = new();

    public static string Normalizar(string codigo) =>
        new string((codigo ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string? Ruta(string codigo, string resto) => PanelApi.Direccion($"nube/{Uri.EscapeDataString(Normalizar(codigo))}/{resto}");

    public static Task<ResultadoNube<List<MiembroNube>>> MiembrosAsync(string codigo) =>
        Enviar<List<MiembroNube>>(HttpMethod.Get, Ruta(codigo, "miembros"), null);

    /// <summary>Con Id vacío lo crea; si no, le cambia nombre y avatar.</summary>
    public static Task<ResultadoNube<MiembroNube>> GuardarMiembroAsync(string codigo, MiembroNube miembro) =>
        Enviar<MiembroNube>(HttpMethod.Post, Ruta(codigo, "miembros"), miembro);

    public static Task<ResultadoNube<MiembroNube>> BorrarMiembroAsync(string codigo, string id) =>
        Enviar<MiembroNube>(HttpMethod.Delete, Ruta(codigo, "miembros?id=" + Uri.EscapeDataString(id)), null);

    private static async Task<ResultadoNube<T>> Enviar<T>(HttpMethod metodo, string? url, object? cuerpo)
    {
        if (url == null) return new(false, default, "La nube no está disponible");
        try
        {
            using var pedido = new HttpRequestMessage(metodo, url);
            if (cuerpo != null) pedido.Content = JsonContent.Create(cuerpo, options: Almacen.Json);
            using var respuesta = await VLiveTv.Http.SendAsync(pedido);
            int estado = (int)respuesta.StatusCode;
            if (!respuesta.IsSuccessStatusCode) return new(false, default, $"La nube respondió {estado}", estado);
            return new(true, await respuesta.Content.ReadFromJsonAsync<T>(Almacen.Json), null, estado);
        }
        catch (Exception ex)
        {
            return new(false, default, ex.Message);
        }
    }

    private static bool Enlazado(PerfilGuardado perfil) => perfil.NubeMiembro.Length > 0 && perfil.Datos.Codigo.Length > 0;

    private static EstadoNube Estado(PerfilGuardado perfil) => Almacen.DelPerfil<EstadoNube>(perfil.Id, Archivo);

    /// <summary>Un cambio del perfil: queda pendiente (el último de cada clave manda) y se intenta subir.</summary>
    public static void Anotar(PerfilGuardado perfil, CambioNube cambio)
    {
        if (!Enlazado(perfil)) return;
        var estado = Estado(perfil);
        cambio.T = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (estado) estado.Pendientes[cambio.Tipo + ":" + cambio.Clave] = cambio;
        Almacen.GuardarDelPerfil(perfil.Id, Archivo);
        _ = SubirAsync(perfil);
    }

    /// <summary>Sube lo pendiente; lo que no llega se queda para la próxima.</summary>
    internal static async Task<bool> SubirAsync(PerfilGuardado perfil)
    {
        SemaphoreSlim turno;
        lock (Turnos) turno = Turnos.TryGetValue(perfil.Id, out var t) ? t : Turnos[perfil.Id] = new SemaphoreSlim(1, 1);
        await turno.WaitAsync();
        try { return await SubirLoteAsync(perfil); }
        finally { turno.Release(); }
    }

    private static async Task<bool> SubirLoteAsync(PerfilGuardado perfil)
    {
        var estado = Estado(perfil);
        List<KeyValuePair<string, CambioNube>> lote;
        lock (estado) lote = estado.Pendientes.ToList();
        if (lote.Count == 0) return true;
        var r = await Enviar<object>(HttpMethod.Post, Ruta(perfil.Datos.Codigo, $"{Uri.EscapeDataString(perfil.NubeMiembro)}/cambios"),
            lote.Select(x => x.Value).ToList());
        if (!r.Ok) return false;
        lock (estado)
        {
            // Sólo se quita lo subido tal cual: un cambio más nuevo de la misma clave sigue pendiente.
            foreach (var (clave, cambio) in lote)
                if (estado.Pendientes.TryGetValue(clave, out var ahora) && ReferenceEquals(ahora, cambio)) estado.Pendientes.Remove(clave);
        }
        Almacen.GuardarDelPerfil(perfil.Id, Archivo);
        return true;
    }

    /// <summary>Trae los cambios de los otros aparatos desde la última vez y los aplica.</summary>
    public static async Task<bool> BajarAsync(PerfilGuardado perfil)
    {
        if (!Enlazado(perfil)) return false;
        var estado = Estado(perfil);
        var r = await Enviar<List<CambioNube>>(HttpMethod.Get,
            Ruta(perfil.Datos.Codigo, $"{Uri.EscapeDataString(perfil.NubeMiembro)}/cambios?desde={estado.Desde}"), null);
        if (!r.Ok || r.Valor == null) return false;
        foreach (var cambio in r.Valor.OrderBy(c => c.T))
        {
            bool mio;
            lock (estado) mio = estado.Pendientes.ContainsKey(cambio.Tipo + ":" + cambio.Clave);
            // Lo que este aparato tiene sin subir es más nuevo que lo que llega.
            if (!mio) Sesion.Aplicar(perfil.Id, cambio);
            estado.Desde = Math.Max(estado.Desde, cambio.T);
        }
        Almacen.GuardarDelPerfil(perfil.Id, Archivo);
        return true;
    }

    /// <summary>Antes de cerrar: lo pendiente de todos los perfiles, esperando unos segundos como mucho.</summary>
    public static void SubirAntesDeSalir()
    {
        try
        {
            // Fuera del hilo de la ventana, que está esperando aquí.
            var perfiles = Almacen.Perfiles().Where(Enlazado).ToList();
            Task.Run(() => Task.WhenAll(perfiles.Select(SubirAsync))).Wait(TimeSpan.FromSeconds(4));
        }
        catch (Exception ex) { Almacen.Apuntar("subir a la nube", ex); }
    }
}
