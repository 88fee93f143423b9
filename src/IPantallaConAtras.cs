/*
 * Contract with one method, ManejaAtras, returning a bool.
 */
namespace AllTv.App;

public interface IPantallaConAtras
{
    bool ManejaAtras();
}
