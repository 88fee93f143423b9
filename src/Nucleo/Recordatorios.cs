/*
 * Keeps a list of programme reminders on disk and announces each one shortly before it starts.
 * Agregar and Quitar change the list under its lock and rewrite the file. Arrancar starts a timer
 * that fires at once and then every 15 seconds and calls Revisar, which drops stale reminders and
 * raises Toca outside the lock.
 */
using System.IO;
namespace AllTv.App.Nucleo;

public sealed class Recordatorio
{
    public string Id { get; set; } = "";
    public string Programa { get; set; } = "";
    public string Canal { get; set; } = "";
    public string CanalId { get; set; } = "";
    public DateTime Empieza { get; set; }
}

/// <summary>Los programas que alguien quiere ver: avisan unos minutos antes de empezar.</summary>
public static class Recordatorios
{
    private static readonly TimeSpan Antes = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Olvido = TimeSpan.FromHours(2);
    private static readonly string Ruta = Path.Combine(Almacen.Carpeta, "recordatorios.json");
    private static readonly List<Recordatorio> Lista = Almacen.Leer<List<Recordatorio>>(Ruta) ?? [];
    /// <summary>
    /// This set lives only in memory, so each reminder Id is announced at most once per run; after
    /// a restart, a reminder still inside its window is announced again.
    /// </summary>
    private static readonly HashSet<string> Avisados = new();
    private static Timer? _reloj;

    /// <summary>Fuera del hilo de la ventana: quien lo escucha se ocupa de volver a él.</summary>
    public static event Action<Recordatorio>? Toca;

    public static List<Recordatorio> Todos()
    {
        lock (Lista) return Lista.ToList();
    }

    public static bool Puesto(string canalId, DateTime empieza)
    {
        lock (Lista) return Lista.Any(r => r.CanalId == canalId && r.Empieza == empieza);
    }

    public static void Agregar(Recordatorio recordatorio)
    {
        if (recordatorio.Id.Length == 0) recordatorio.Id = Guid.NewGuid().ToString("N");
        lock (Lista) Lista.Add(recordatorio);
        Almacen.Escribir(Ruta, Lista);
    }

    public static void Quitar(string id)
    {
        lock (Lista) Lista.RemoveAll(r => r.Id == id);
        Almacen.Escribir(Ruta, Lista);
    }

    public static void Arrancar() => _reloj ??= new Timer(_ => Revisar(), null, TimeSpan.Zero, TimeSpan.FromSeconds(15));

    internal static void Revisar()
    {
        var ahora = DateTime.Now;
        List<Recordatorio> tocan;
        int olvidados;
        lock (Lista)
        {
            // Example: for a programme at 20:00, the first tick from 19:55 on announces it. Later
            // ticks skip it because Avisados.Add returns false for a known Id. After 22:00 it is
            // removed from the list and the file.
            olvidados = Lista.RemoveAll(r => ahora - r.Empieza > Olvido);
            tocan = Lista.Where(r => r.Empieza - ahora <= Antes && Avisados.Add(r.Id)).ToList();
        }
        if (olvidados > 0) Almacen.Escribir(Ruta, Lista);
        foreach (var r in tocan) Toca?.Invoke(r);
    }
}
