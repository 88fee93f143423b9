namespace AllTv.App.Nucleo;

/// <summary>Todo lo que ofrece el portal de un perfil, tal como se guardó la última vez.</summary>
public sealed class Catalogo
{
    public List<Categoria> CategoriasLive { get; set; } = new();
    /// <summary>Los canales, radios incluidas.</summary>
    public List<Canal> Canales { get; set; } = new();
    public List<Categoria> CategoriasPeliculas { get; set; } = new();
    public List<Pelicula> Peliculas { get; set; } = new();
    public List<Categoria> CategoriasSeries { get; set; } = new();
    public List<Serie> Series { get; set; } = new();
    /// <summary>default cuando nunca se bajó.</summary>
    public DateTime Descargado { get; set; }
}
