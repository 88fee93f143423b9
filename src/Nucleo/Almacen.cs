/*
 * Keeps the app's data as JSON under the user's roaming application data folder: global settings,
 * the profile list, and per-profile files in perfiles/{id}/ such as the catalog, band and
 * backdrops. JSON reads and writes go through Leer and Escribir. On failure these log to
 * errores.log and return null or do nothing, instead of throwing. DelPerfil keeps one shared
 * instance per file path in Cargados, so callers can change it and later save it with
 * GuardarDelPerfil. Cerrojo guards that cache and the step that replaces the file on disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllTv.App.Nucleo;

public sealed class Ajustes
{
    public string PerfilActivo { get; set; } = "";
    public bool EntrarSolo { get; set; }
    public bool PantallaCompleta { get; set; }
    public bool DibujadoPorSoftware { get; set; }
    public bool OcultarAdultos { get; set; }
    public List<string> AvisosOcultos { get; set; } = new();
    /// <summary>Dirección base del panel de la app; vacía, lo del panel no está disponible.</summary>
    public string Panel { get; set; } = "";
}

public sealed class PerfilGuardado
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public Perfil Datos { get; set; } = new();
    public string NubeMiembro { get; set; } = "";
    public int NubeAvatar { get; set; }
    public DateTime UltimoUso { get; set; }
}

public sealed class FondoGuardado
{
    public string Clave { get; set; } = "";
    public string Imagen { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Linea { get; set; } = "";
    public string Sinopsis { get; set; } = "";
}

/// <summary>
/// Lo que queda en disco: ajustes, perfiles y, en perfiles/{id}/, lo de cada perfil.
/// </summary>
public static class Almacen
{
    private const int MaxFondos = 40;
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Populate fills objects
    /// and collections a class already creates instead of replacing them.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    private static readonly object Cerrojo = new();
    private static readonly Dictionary<string, object> Cargados = new();
    /// <summary>
    /// Holds at most one pending catalog read. A new PrecargarCatalogo replaces it.
    /// </summary>
    private static (string Id, Task<Catalogo?> Tarea)? _precarga;

    public static string Carpeta { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALLTV");

    /// <summary>
    /// Read once, on first use of the class. A missing or unreadable file yields default settings.
    /// </summary>
    public static Ajustes Ajustes { get; } = Leer<Ajustes>(Path.Combine(Carpeta, "ajustes.json")) ?? new Ajustes();

    public static void GuardarAjustes() => Escribir(Path.Combine(Carpeta, "ajustes.json"), Ajustes);

    /// <summary>Una lista nueva cada vez: quien cambia algo la vuelve a leer y la guarda entera.</summary>
    public static List<PerfilGuardado> Perfiles() => Leer<List<PerfilGuardado>>(Path.Combine(Carpeta, "perfiles.json")) ?? [];

    public static void GuardarPerfiles(List<PerfilGuardado> perfiles) => Escribir(Path.Combine(Carpeta, "perfiles.json"), perfiles);

    /// <summary>
    /// Saves the list without the profile first, then deletes its folder and its cached files.
    /// </summary>
    public static void BorrarPerfil(string id)
    {
        var perfiles = Perfiles();
        perfiles.RemoveAll(p => p.Id == id);
        GuardarPerfiles(perfiles);
        BorrarCarpeta(id);
    }

    /// <summary>Las carpetas de perfiles que ya no existen.</summary>
    public static void LimpiarHuerfanos()
    {
        var raiz = Path.Combine(Carpeta, "perfiles");
        if (!Directory.Exists(raiz)) return;
        // Folder names are compared with profile ids, so any folder that matches no saved profile
        // is removed.
        var vivos = Perfiles().Select(p => p.Id).ToHashSet();
        foreach (var carpeta in Directory.GetDirectories(raiz))
            if (!vivos.Contains(Path.GetFileName(carpeta))) BorrarCarpeta(Path.GetFileName(carpeta));
    }

    private static void BorrarCarpeta(string id)
    {
        // Without this guard, CarpetaDe("") would be the perfiles root, and deleting it would
        // erase every profile's folder.
        if (id.Length == 0) return;
        lock (Cerrojo)
        {
            // The trailing separator keeps the removal of id "ab" from evicting cached files of
            // "abc".
            foreach (var clave in Cargados.Keys.Where(k => k.StartsWith(CarpetaDe(id) + Path.DirectorySeparatorChar)).ToList())
                Cargados.Remove(clave);
        }
        try { if (Directory.Exists(CarpetaDe(id))) Directory.Delete(CarpetaDe(id), true); }
        catch (Exception ex) { Apuntar("borrar perfil", ex); }
    }

    internal static string CarpetaDe(string id) => Path.Combine(Carpeta, "perfiles", id);

    /// <summary>Empieza a leer el catálogo guardado del perfil en segundo plano.</summary>
    public static void PrecargarCatalogo(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _precarga = (id, Task.Run(() => Leer<Catalogo>(Path.Combine(CarpetaDe(id), "catalogo.json"))));
    }

    /// <summary>El catálogo guardado: el que ya se estaba leyendo, o se lee ahora.</summary>
    internal static Task<Catalogo?> CatalogoGuardado(string id)
    {
        // A preload is handed out once and only for the same id. A second call or another id reads
        // the file again.
        if (_precarga is { } p && p.Id == id) { _precarga = null; return p.Tarea; }
        return Task.Run(() => Leer<Catalogo>(Path.Combine(CarpetaDe(id), "catalogo.json")));
    }

    internal static void GuardarCatalogo(string id, Catalogo catalogo) => Escribir(Path.Combine(CarpetaDe(id), "catalogo.json"), catalogo);

    /// <summary>Al mismo errores.log que la app; nunca lanza.</summary>
    public static void Apuntar(string donde, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.AppendAllText(Path.Combine(Carpeta, "errores.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{donde}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    public static void GuardarBanda(string id, List<FondoGuardado> banda) => Escribir(Path.Combine(CarpetaDe(id), "banda.json"), banda);

    public static List<FondoGuardado> Banda(string id) => Leer<List<FondoGuardado>>(Path.Combine(CarpetaDe(id), "banda.json")) ?? [];

    /// <summary>Un fondo por clave, el más nuevo delante, hasta MaxFondos.</summary>
    public static void AnotarFondo(string id, FondoGuardado fondo)
    {
        lock (Cerrojo)
        {
            var fondos = Fondos(id);
            // Worked example: keys A, B, C, then noting B gives B, A, C. Only the first MaxFondos
            // entries are written.
            fondos.RemoveAll(f => f.Clave == fondo.Clave);
            fondos.Insert(0, fondo);
            Escribir(Path.Combine(CarpetaDe(id), "fondos.json"), fondos.Take(MaxFondos).ToList());
        }
    }

    public static List<FondoGuardado> Fondos(string id) => Leer<List<FondoGuardado>>(Path.Combine(CarpetaDe(id), "fondos.json")) ?? [];

    public static void OcultarAviso(string id)
    {
        if (Ajustes.AvisosOcultos.Contains(id)) return;
        Ajustes.AvisosOcultos.Add(id);
        GuardarAjustes();
    }

    /// <summary>Un archivo del perfil, leído una vez y compartido por quien lo use.</summary>
    internal static T DelPerfil<T>(string id, string archivo) where T : class, new()
    {
        var ruta = Path.Combine(CarpetaDe(id), archivo);
        lock (Cerrojo)
        {
            // Returns the same instance every time, so a change made by one caller is seen by all,
            // and by the next save.
            if (Cargados.TryGetValue(ruta, out var hay)) return (T)hay;
            // A missing file gives a new empty object. It is cached all the same, so later calls
            // skip the disk.
            var nuevo = Leer<T>(ruta) ?? new T();
            Cargados[ruta] = nuevo;
            return nuevo;
        }
    }

    internal static void GuardarDelPerfil(string id, string archivo)
    {
        var ruta = Path.Combine(CarpetaDe(id), archivo);
        lock (Cerrojo)
        {
            // Files never loaded through DelPerfil are not written.
            if (Cargados.TryGetValue(ruta, out var hay)) Escribir(ruta, hay);
        }
    }

    internal static T? Leer<T>(string ruta) where T : class
    {
        // A missing file returns null without logging. Unreadable JSON is logged and also returns
        // null.
        try { return File.Exists(ruta) ? JsonSerializer.Deserialize<T>(File.ReadAllText(ruta), Json) : null; }
        catch (Exception ex) { Apuntar("leer " + Path.GetFileName(ruta), ex); return null; }
    }

    internal static void Escribir(string ruta, object valor)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            string texto;
            // Serializes while holding the object's own lock, the same lock Nube takes on its
            // state while changing Pendientes, so the JSON never captures a half-made change.
            lock (valor) texto = JsonSerializer.Serialize(valor, Json);
            lock (Cerrojo)
            {
                // Writing to a .tmp file and then moving it over the target means an interrupted
                // write leaves the previous file whole.
                File.WriteAllText(ruta + ".tmp", texto);
                File.Move(ruta + ".tmp", ruta, true);
            }
        }
        catch (Exception ex) { Apuntar("guardar " + Path.GetFileName(ruta), ex); }
    }
}
