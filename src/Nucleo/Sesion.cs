/*
 * Opens and holds the signed-in profile. AbrirAsync checks the account through the Xtream client,
 * loads the stored catalogue or downloads it, and only then publishes the session in Actual. The
 * instance serves the catalogue split into TV and radio. It keeps per-profile favourites, playback
 * progress and favourite stations, saving each change and reporting it through Nube.Anotar.
 * Aplicar writes changes that arrive from another device into the same stored data.
 */
namespace AllTv.App.Nucleo;

public enum EstadoSesion
{
    Abierta,
    Rechazada,
    Caducada,
    SinConexion
}

/// <summary>El perfil que está dentro: su cuenta, su catálogo y su cliente Xtream.</summary>
public sealed class Sesion
{
    public static Sesion? Actual { get; private set; }

    public PerfilGuardado Perfil { get; }
    public InfoCuenta Cuenta { get; private set; }
    public Catalogo Catalogo { get; private set; }
    public VLiveTv Api { get; }

    private Sesion(PerfilGuardado perfil, InfoCuenta cuenta, Catalogo catalogo, VLiveTv api)
    {
        Perfil = perfil;
        Cuenta = cuenta;
        Catalogo = catalogo;
        Api = api;
    }

    public static void Cerrar() => Actual = null;

    /// <summary>Refused, expired and unreachable told apart; Abierta only for an active account.</summary>
    public static EstadoSesion Estado(InfoCuenta? cuenta)
    {
        if (cuenta == null) return EstadoSesion.SinConexion;
        // Expiry is checked before the active status, so an "Active" account whose Expira date has
        // passed counts as Caducada. Any status other than Active or Expired is Rechazada.
        if (cuenta.Estado.Equals("Expired", StringComparison.OrdinalIgnoreCase) || cuenta.Expira < DateTime.Now) return EstadoSesion.Caducada;
        return cuenta.Estado.Equals("Active", StringComparison.OrdinalIgnoreCase) ? EstadoSesion.Abierta : EstadoSesion.Rechazada;
    }

    /// <summary>Entra con el perfil, toma el catálogo guardado o lo baja, y deja la sesión en Actual.</summary>
    public static async Task<EstadoSesion> AbrirAsync(PerfilGuardado perfil, Action<string>? paso = null)
    {
        paso?.Invoke("Conectando con el servidor…");
        var api = new VLiveTv(perfil.Datos);
        var cuenta = await api.CuentaAsync();
        var estado = Estado(cuenta);
        // No failure path changes Actual, so whatever session was current before stays current.
        if (estado != EstadoSesion.Abierta) return estado;

        paso?.Invoke("Cargando el catálogo…");
        var guardado = await Almacen.CatalogoGuardado(perfil.Id);
        var sesion = new Sesion(perfil, cuenta!, guardado ?? new Catalogo(), api);
        // A stored catalogue whose Descargado still holds the default value counts as never
        // downloaded.
        if (guardado == null || guardado.Descargado == default)
        {
            paso?.Invoke("Bajando canales, películas y series…");
            // If the download fails, the new session is dropped and Actual is not set.
            if (!await sesion.DescargarCatalogoAsync()) return EstadoSesion.SinConexion;
        }
        Actual = sesion;
        return EstadoSesion.Abierta;
    }

    /// <summary>Los canales de televisión, sin las radios.</summary>
    public List<Canal> SoloTelevision() => Catalogo.Canales.Where(c => !c.EsRadio).ToList();

    /// <summary>Las radios del catálogo, con su dirección para sonar.</summary>
    public List<EmisoraRadio> Emisoras() => Catalogo.Canales.Where(c => c.EsRadio)
        .Select(c => new EmisoraRadio { Id = c.StreamId, Nombre = c.Nombre, Logo = c.Logo, Url = Api.UrlCanal(c) }).ToList();

    /// <summary>Todas las listas de nuevo; si algo falla se queda el catálogo de antes.</summary>
    public async Task<bool> DescargarCatalogoAsync()
    {
        try
        {
            // The six lists are fetched one after another. An exception in any of them skips the
            // assignment below, so Catalogo keeps the previous lists.
            var nuevo = new Catalogo
            {
                CategoriasLive = await Api.CategoriasLiveAsync(),
                Canales = await Api.CanalesAsync(),
                CategoriasPeliculas = await Api.CategoriasPeliculasAsync(),
                Peliculas = await Api.PeliculasAsync(),
                CategoriasSeries = await Api.CategoriasSeriesAsync(),
                Series = await Api.SeriesAsync(),
                Descargado = DateTime.Now,
            };
            Catalogo = nuevo;
            // Catalogo is replaced before saving. If saving throws, the new lists stay in use but
            // the method returns false.
            await Task.Run(() => Almacen.GuardarCatalogo(Perfil.Id, nuevo));
            return true;
        }
        catch (Exception ex)
        {
            Almacen.Apuntar("catálogo", ex);
            return false;
        }
    }

    public async Task RefrescarCuentaAsync()
    {
        var cuenta = await Api.CuentaAsync();
        // A null reply or a refused account leaves the previous Cuenta in place; an expired
        // account is still stored.
        if (cuenta != null && Estado(cuenta) != EstadoSesion.Rechazada) Cuenta = cuenta;
    }

    /// <summary>
    /// Each read asks Almacen for the profile's data by profile Id and file name. The methods below
    /// lock on that object, change it, then save under the same file name.
    /// </summary>
    private HashSet<string> Favoritos => Almacen.DelPerfil<HashSet<string>>(Perfil.Id, "favoritos.json");
    private Dictionary<string, long[]> Progresos => Almacen.DelPerfil<Dictionary<string, long[]>>(Perfil.Id, "progreso.json");
    private List<EmisoraRadio> Radios => Almacen.DelPerfil<List<EmisoraRadio>>(Perfil.Id, "emisoras.json");

    public bool EsFavorito(string clave)
    {
        lock (Favoritos) return Favoritos.Contains(clave);
    }

    public void AlternarFavorito(string clave)
    {
        bool quitar;
        // Add returns false when the key is already present, and that turns the call into a
        // removal; calling it twice leaves the set as it was.
        lock (Favoritos) { quitar = !Favoritos.Add(clave); if (quitar) Favoritos.Remove(clave); }
        Almacen.GuardarDelPerfil(Perfil.Id, "favoritos.json");
        Nube.Anotar(Perfil, new CambioNube { Tipo = "favorito", Clave = clave, Borrar = quitar });
    }

    /// <summary>Por dónde iba (segundos) y cuánto dura, o null si no se empezó.</summary>
    public (long Segundos, long Duracion)? Progreso(string clave)
    {
        // Entries are pairs [seconds, duration]; an array of any other length reads as not
        // started.
        lock (Progresos) return Progresos.TryGetValue(clave, out var p) && p.Length == 2 ? (p[0], p[1]) : null;
    }

    public void GuardarProgreso(string clave, long segundos, long duracion)
    {
        lock (Progresos) Progresos[clave] = [segundos, duracion];
        Almacen.GuardarDelPerfil(Perfil.Id, "progreso.json");
        Nube.Anotar(Perfil, new CambioNube { Tipo = "progreso", Clave = clave, Segundos = segundos, Duracion = duracion });
    }

    public List<EmisoraRadio> EmisorasFavoritas()
    {
        lock (Radios) return Radios.ToList();
    }

    public void AlternarEmisora(EmisoraRadio emisora)
    {
        bool quitar;
        // Stations match by Id. If one with that Id exists, it is removed; otherwise the given
        // station is appended.
        lock (Radios) { quitar = Radios.RemoveAll(e => e.Id == emisora.Id) > 0; if (!quitar) Radios.Add(emisora); }
        Almacen.GuardarDelPerfil(Perfil.Id, "emisoras.json");
        Nube.Anotar(Perfil, new CambioNube { Tipo = "emisora", Clave = emisora.Id, Emisora = emisora, Borrar = quitar });
    }

    /// <summary>Un cambio de otro aparato, sobre lo guardado del perfil.</summary>
    internal static void Aplicar(string perfilId, CambioNube cambio)
    {
        switch (cambio.Tipo)
        {
            case "favorito":
                var favoritos = Almacen.DelPerfil<HashSet<string>>(perfilId, "favoritos.json");
                lock (favoritos) { if (cambio.Borrar) favoritos.Remove(cambio.Clave); else favoritos.Add(cambio.Clave); }
                Almacen.GuardarDelPerfil(perfilId, "favoritos.json");
                break;
            // A progress change without Segundos falls through and is ignored; a missing Duracion
            // is stored as 0.
            case "progreso" when cambio.Segundos != null:
                var progresos = Almacen.DelPerfil<Dictionary<string, long[]>>(perfilId, "progreso.json");
                lock (progresos) progresos[cambio.Clave] = [cambio.Segundos.Value, cambio.Duracion ?? 0];
                Almacen.GuardarDelPerfil(perfilId, "progreso.json");
                break;
            case "emisora":
                var radios = Almacen.DelPerfil<List<EmisoraRadio>>(perfilId, "emisoras.json");
                lock (radios)
                {
                    // Removing before adding means a station that already exists is replaced by
                    // the incoming copy, not duplicated.
                    radios.RemoveAll(e => e.Id == cambio.Clave);
                    if (!cambio.Borrar && cambio.Emisora != null) radios.Add(cambio.Emisora);
                }
                Almacen.GuardarDelPerfil(perfilId, "emisoras.json");
                break;
        }
    }
}
