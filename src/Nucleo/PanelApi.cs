using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace AllTv.App.Nucleo;

/// <summary>El panel de la app: sus detalles y la activación por código.</summary>
public static class PanelApi
{
    /// <summary>La dirección de algo del panel, o null si no hay panel puesto.</summary>
    internal static string? Direccion(string ruta)
    {
        var panel = Almacen.Ajustes.Panel.Trim();
        return panel.Length == 0 ? null : panel.TrimEnd('/') + "/" + ruta;
    }

    internal static async Task<T?> Pedir<T>(string ruta) where T : class
    {
        var url = Direccion(ruta);
        if (url == null) return null;
        try { return await VLiveTv.Http.GetFromJsonAsync<T>(url, Almacen.Json); }
        catch { return null; }
    }

    public static Task<DetallesApp?> DetallesAsync() => Pedir<DetallesApp>("detalles");

    /// <summary>El portal, usuario y contraseña del código, como un perfil de tipo "codigo".</summary>
    public static async Task<Perfil?> ActivarAsync(string codigo)
    {
        var datos = await Pedir<Dictionary<string, string>>("activar?codigo=" + Uri.EscapeDataString(Nube.Normalizar(codigo)));
        if (datos == null || !datos.TryGetValue("portal", out var portal)) return null;
        var perfil = Perfil.DesdeUrl(portal, datos.GetValueOrDefault("usuario", ""), datos.GetValueOrDefault("clave", ""));
        perfil.TipoLogin = "codigo";
        perfil.Codigo = Nube.Normalizar(codigo);
        return perfil;
    }
}

/// <summary>Los avisos del panel que no se han descartado.</summary>
public static class Avisos
{
    private static List<Notificacion>? _ultimos;

    /// <param name="recargar">false usa lo que se trajo la última vez, si ya se trajo algo.</param>
    public static async Task<List<Notificacion>> PendientesAsync(bool recargar)
    {
        if (recargar || _ultimos == null) _ultimos = (await PanelApi.DetallesAsync())?.Notificaciones ?? [];
        var ocultos = Almacen.Ajustes.AvisosOcultos;
        return (_ultimos ?? []).Where(n => !ocultos.Contains(n.Id)).ToList();
    }

    public static async Task<int> CuantosAsync() => (await PendientesAsync(true)).Count;
}

/// <summary>Las categorías para adultos, escondidas si así se pidió.</summary>
public static class Adultos
{
    private static readonly string[] Palabras = ["adult", "xxx", "+18", "18+", "porn", "erotic", "erótic", "hentai", "sexy"];

    public static bool Activo => Almacen.Ajustes.OcultarAdultos;

    public static bool EsCategoria(string nombre) => Palabras.Any(p => nombre.Contains(p, StringComparison.OrdinalIgnoreCase));
}

/// <summary>La versión de este programa y la más nueva que anuncia el panel.</summary>
public static class Actualizaciones
{
    public static Version Actual { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public static string Texto(Version version) => version.ToString(version.Build >= 0 ? 3 : 2);

    /// <summary>La versión del panel y de dónde bajarla; null si no se pudo saber.</summary>
    public static async Task<(Version Version, string Url)?> UltimaAsync()
    {
        var datos = await PanelApi.Pedir<Dictionary<string, string>>("version");
        if (datos == null || !Version.TryParse(datos.GetValueOrDefault("version", ""), out var version)) return null;
        return (version, datos.GetValueOrDefault("url", ""));
    }

    public static bool EsNueva(Version version) => version > Actual;
}
