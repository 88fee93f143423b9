/*
 * Contract with one parameterless method, AlVolver, that returns nothing.
 */
namespace AllTv.App;

public interface IPantallaQueVuelve
{
    void AlVolver();
}
