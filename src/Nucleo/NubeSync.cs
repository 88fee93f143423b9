/*
 * Plain data types for cloud sync: members, individual changes, the pending-change state, and a
 * generic result that carries either a value or an error.
 */
namespace AllTv.App.Nucleo;

public sealed class MiembroNube
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Avatar { get; set; }
    public bool Borrado { get; set; }
}

public sealed class CambioNube
{
    public string Tipo { get; set; } = "";
    public string Clave { get; set; } = "";
    public long? Segundos { get; set; }
    public long? Duracion { get; set; }
    public EmisoraRadio? Emisora { get; set; }
    public bool Borrar { get; set; }
    public long T { get; set; }
}

public sealed class EstadoNube
{
    public long Desde { get; set; }
    /// <summary>
    /// A dictionary holds at most one change per key.
    /// </summary>
    public Dictionary<string, CambioNube> Pendientes { get; set; } = new();
}

/// <summary>
/// Estado is 0 unless the caller supplies one.
/// </summary>
public sealed record ResultadoNube<T>(bool Ok, T? Valor, string? Error, int Estado = 0);
