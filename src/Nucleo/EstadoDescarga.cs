/*
 * Five states with implicit values, so Esperando is 0 and the default.
 */
namespace AllTv.App.Nucleo;

public enum EstadoDescarga
{
    Esperando,
    Descargando,
    Terminada,
    Fallida,
    Cancelada
}
