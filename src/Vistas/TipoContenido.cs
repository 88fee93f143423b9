/*
 * Three kinds with implicit values, so Live is 0 and the default.
 */
namespace AllTv.App.Vistas;

public enum TipoContenido
{
    Live,
    Peliculas,
    Series
}
