namespace AllTv.App.Nucleo;

/// <summary>Una radio del catálogo, entera para que la nube pueda llevarla.</summary>
public sealed class EmisoraRadio
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Logo { get; set; } = "";
    public string Url { get; set; } = "";
}
