// Stand-in for the two servers that ALL TV talks to and this machine cannot have: the IPTV
// provider's Xtream Codes server (player_api.php and its media) and the app's own panel (details,
// activation codes, version and the cloud). Data comes from datos.json; the cloud lives in memory.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace AllTv.Servidor;

public static class Programa
{
    private const int Hz = 8000;
    private const int SegundosDeTono = 60;
    private static readonly byte[] Tono = CrearTono();

    public static void Main(string[] args) => Crear(args).Run();

    /// <summary>La dirección en la que escucha, una vez arrancado (sirve con el puerto 0).</summary>
    public static string Direccion(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";

    public static WebApplication Crear(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        string texto = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json"));
        JsonNode Datos(HttpRequest r) => JsonNode.Parse(texto.Replace("{base}", $"{r.Scheme}://{r.Host}/"))!;
        var nube = new Nube();

        app.MapGet("/player_api.php", (HttpRequest r) => Xtream(Datos(r), r.Query));

        foreach (var tipo in new[] { "live", "movie", "series" })
            app.MapGet($"/{tipo}/{{usuario}}/{{clave}}/{{archivo}}", (HttpContext c, string usuario, string clave, string archivo) =>
                Medio(c, Datos(c.Request), usuario, clave, tipo, Path.GetFileNameWithoutExtension(archivo)));
        // El comienzo se lee en el reloj de este servidor (UTC, el de los textos start de su guía) y tiene que ser el de un programa.
        app.MapGet("/timeshift/{usuario}/{clave}/{minutos}/{inicio}/{archivo}", (HttpContext c, string usuario, string clave, string inicio, string archivo) =>
        {
            var datos = Datos(c.Request);
            var canal = Buscar(datos["canales"]!, Path.GetFileNameWithoutExtension(archivo));
            bool hay = canal != null && DateTimeOffset.TryParseExact(inicio, "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var desde)
                && Guia(canal, DateTimeOffset.UtcNow.ToUnixTimeSeconds()).Any(p => p.Inicio == desde.ToUnixTimeSeconds());
            return hay ? Medio(c, datos, usuario, clave, "live", Path.GetFileNameWithoutExtension(archivo)) : Results.NotFound();
        });
        app.MapGet("/trailer/{archivo}", (HttpContext c) => Enviar(c));
        app.MapGet("/imagen/{nombre}", (string nombre) => Results.Bytes(Imagen(nombre), "image/bmp"));

        app.MapGet("/detalles", (HttpRequest r) => Results.Json(Datos(r)["panel"]));
        app.MapGet("/terminos", () => Results.Text("Términos y condiciones del servidor de pruebas de ALL TV.", "text/plain; charset=utf-8"));
        app.MapGet("/version", (HttpRequest r) => Results.Json(Datos(r)["version"]));
        app.MapGet("/activar", (HttpRequest r, string? codigo) =>
        {
            var datos = Datos(r);
            var cuenta = datos["codigos"]?[Normal(codigo)];
            if (cuenta == null) return Results.NotFound();
            return Results.Json(new Dictionary<string, string>
            {
                ["portal"] = $"{r.Scheme}://{r.Host}/",
                ["usuario"] = (string)cuenta["usuario"]!,
                ["clave"] = (string)cuenta["clave"]!,
            });
        });

        bool Codigo(HttpRequest r, string codigo) => Datos(r)["codigos"]?[Normal(codigo)] != null;
        app.MapGet("/nube/{codigo}/miembros", (HttpRequest r, string codigo) =>
            Codigo(r, codigo) ? Results.Json(nube.Miembros(Normal(codigo))) : Results.NotFound());
        app.MapPost("/nube/{codigo}/miembros", (HttpRequest r, string codigo, Miembro miembro) =>
        {
            if (!Codigo(r, codigo)) return Results.NotFound();
            var guardado = nube.Guardar(Normal(codigo), miembro);
            return guardado == null ? Results.NotFound() : Results.Json(guardado);
        });
        app.MapDelete("/nube/{codigo}/miembros", (HttpRequest r, string codigo, string id) =>
        {
            if (!Codigo(r, codigo)) return Results.NotFound();
            var borrado = nube.Borrar(Normal(codigo), id);
            return borrado == null ? Results.NotFound() : Results.Json(borrado);
        });
        app.MapPost("/nube/{codigo}/{miembro}/cambios", (HttpRequest r, string codigo, string miembro, JsonArray cambios) =>
            Codigo(r, codigo) ? Results.Json(nube.Anotar(Normal(codigo) + "/" + miembro, cambios)) : Results.NotFound());
        app.MapGet("/nube/{codigo}/{miembro}/cambios", (HttpRequest r, string codigo, string miembro, long? desde) =>
            Codigo(r, codigo) ? Results.Json(nube.Desde(Normal(codigo) + "/" + miembro, desde ?? 0)) : Results.NotFound());
        return app;
    }

    private static string Normal(string? codigo) => new string((codigo ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static JsonNode? Cuenta(JsonNode datos, string? usuario, string? clave) =>
        datos["cuentas"]!.AsArray().FirstOrDefault(c => (string?)c!["usuario"] == usuario && (string?)c!["clave"] == clave);

    private static bool Activa(JsonNode? cuenta) => cuenta != null && (string?)cuenta["estado"] == "Active";

    private static IResult Xtream(JsonNode datos, IQueryCollection q)
    {
        var cuenta = Cuenta(datos, q["username"], q["password"]);
        string accion = q["action"].ToString();
        long Expira(JsonNode c) => DateTimeOffset.UtcNow.AddDays((int)c["dias"]!).ToUnixTimeSeconds();
        // Un servidor real no da nada más que auth 0 a quien no entra; a una cuenta vencida le dice por qué.
        if (!Activa(cuenta))
        {
            var info = new JsonObject { ["auth"] = 0 };
            if (cuenta != null)
            {
                info["username"] = (string?)cuenta["usuario"];
                info["status"] = (string?)cuenta["estado"];
                info["exp_date"] = Expira(cuenta).ToString();
            }
            return Results.Json(new JsonObject { ["user_info"] = info });
        }
        var ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (accion)
        {
            case "":
                return Results.Json(new JsonObject
                {
                    ["user_info"] = new JsonObject
                    {
                        ["username"] = (string?)cuenta!["usuario"], ["password"] = (string?)cuenta["clave"],
                        ["message"] = "Bienvenido al servidor de pruebas", ["auth"] = 1, ["status"] = "Active",
                        ["exp_date"] = Expira(cuenta).ToString(), ["is_trial"] = (bool)cuenta["prueba"]! ? "1" : "0",
                        ["active_cons"] = 0, ["max_connections"] = cuenta["conexiones"]!.ToString(),
                        ["allowed_output_formats"] = cuenta["formatos"]!.DeepClone(),
                    },
                    ["server_info"] = new JsonObject { ["timestamp_now"] = ahora },
                });
            case "get_live_categories": return Categorias(datos["categoriasLive"]!);
            case "get_vod_categories": return Categorias(datos["categoriasPeliculas"]!);
            case "get_series_categories": return Categorias(datos["categoriasSeries"]!);
            case "get_live_streams":
                return Results.Json(Filtrar(datos["canales"]!, q).Select((c, i) => new JsonObject
                {
                    ["num"] = i + 1, ["name"] = (string?)c["nombre"], ["stream_type"] = (string?)c["tipo"],
                    ["stream_id"] = int.Parse((string)c["id"]!), ["stream_icon"] = $"{Base(datos)}imagen/canal-{c["id"]}.bmp",
                    ["epg_channel_id"] = $"canal{c["id"]}", ["added"] = "1700000000", ["category_id"] = (string?)c["categoria"],
                    ["tv_archive"] = (int)c["archivo"]! > 0 ? 1 : 0, ["tv_archive_duration"] = c["archivo"]!.ToString(),
                }).ToList());
            case "get_vod_streams":
                return Results.Json(Filtrar(datos["peliculas"]!, q).Select((p, i) => new JsonObject
                {
                    ["num"] = i + 1, ["name"] = (string?)p["nombre"], ["stream_type"] = "movie",
                    ["stream_id"] = int.Parse((string)p["id"]!), ["stream_icon"] = $"{Base(datos)}imagen/pelicula-{p["id"]}.bmp",
                    ["rating"] = (string?)p["nota"], ["added"] = "1765000000", ["category_id"] = (string?)p["categoria"],
                    ["container_extension"] = (string?)p["extension"], ["tmdb"] = null,
                }).ToList());
            case "get_series":
                return Results.Json(Filtrar(datos["series"]!, q).Select((s, i) => new JsonObject
                {
                    ["num"] = i + 1, ["name"] = (string?)s["nombre"], ["series_id"] = int.Parse((string)s["id"]!),
                    ["cover"] = $"{Base(datos)}imagen/serie-{s["id"]}.bmp", ["plot"] = (string?)s["sinopsis"],
                    ["cast"] = (string?)s["reparto"], ["director"] = (string?)s["director"], ["genre"] = (string?)s["genero"],
                    ["releaseDate"] = (string?)s["estreno"], ["last_modified"] = "1765000000", ["rating"] = (string?)s["nota"],
                    ["category_id"] = (string?)s["categoria"],
                }).ToList());
            case "get_vod_info":
            {
                var p = Buscar(datos["peliculas"]!, q["vod_id"]);
                if (p == null) return Results.Json(new JsonArray());
                return Results.Json(new JsonObject
                {
                    ["info"] = new JsonObject
                    {
                        ["name"] = (string?)p["nombre"], ["movie_image"] = $"{Base(datos)}imagen/pelicula-{p["id"]}.bmp",
                        ["backdrop_path"] = p["fondos"]!.DeepClone(), ["plot"] = (string?)p["sinopsis"],
                        ["cast"] = (string?)p["reparto"], ["director"] = (string?)p["director"], ["genre"] = (string?)p["genero"],
                        ["releasedate"] = (string?)p["estreno"], ["duration"] = (string?)p["duracion"], ["rating"] = (string?)p["nota"],
                        ["youtube_trailer"] = (string?)p["trailer"], ["tmdb_id"] = null,
                    },
                    ["movie_data"] = new JsonObject
                    {
                        ["stream_id"] = int.Parse((string)p["id"]!), ["name"] = (string?)p["nombre"],
                        ["container_extension"] = (string?)p["extension"],
                    },
                });
            }
            case "get_series_info":
            {
                var s = Buscar(datos["series"]!, q["series_id"]);
                if (s == null) return Results.Json(new JsonArray());
                var temporadas = new JsonArray();
                var episodios = new JsonObject();
                foreach (var t in s["temporadas"]!.AsArray())
                {
                    int numero = (int)t!["numero"]!;
                    temporadas.Add(new JsonObject { ["season_number"] = numero, ["name"] = $"Temporada {numero}" });
                    episodios[numero.ToString()] = new JsonArray(t["episodios"]!.AsArray().Select((titulo, i) => (JsonNode)new JsonObject
                    {
                        ["id"] = $"{s["id"]}{numero:00}{i + 1:00}", ["episode_num"] = Episodio((string)titulo!, i + 1),
                        ["title"] = (string?)titulo, ["container_extension"] = "mp4", ["season"] = numero,
                        ["info"] = new JsonObject { ["movie_image"] = $"{Base(datos)}imagen/episodio-{s["id"]}-{numero}-{i + 1}.bmp", ["plot"] = "", ["duration"] = "00:45:00", ["rating"] = null },
                    }).ToArray());
                }
                return Results.Json(new JsonObject
                {
                    ["seasons"] = temporadas,
                    ["info"] = new JsonObject
                    {
                        ["name"] = (string?)s["nombre"], ["cover"] = $"{Base(datos)}imagen/serie-{s["id"]}.bmp",
                        ["plot"] = (string?)s["sinopsis"], ["cast"] = (string?)s["reparto"], ["director"] = (string?)s["director"],
                        ["genre"] = (string?)s["genero"], ["releaseDate"] = (string?)s["estreno"], ["rating"] = (string?)s["nota"],
                        ["backdrop_path"] = s["fondos"]!.DeepClone(), ["youtube_trailer"] = (string?)s["trailer"],
                    },
                    ["episodes"] = episodios,
                });
            }
            case "get_short_epg":
            case "get_simple_data_table":
            {
                var canal = Buscar(datos["canales"]!, q["stream_id"]);
                if (canal == null) return Results.Json(new JsonObject { ["epg_listings"] = new JsonArray() });
                var guia = Guia(canal, ahora);
                if (accion == "get_short_epg")
                    guia = guia.Where(p => p.Fin > ahora).Take(int.TryParse(q["limit"], out int limite) ? limite : 4).ToList();
                int dias = (int)canal["archivo"]!;
                return Results.Json(new JsonObject
                {
                    ["epg_listings"] = new JsonArray(guia.Select(p => (JsonNode)new JsonObject
                    {
                        ["id"] = $"{canal["id"]}{p.Inicio}", ["epg_id"] = $"canal{canal["id"]}", ["channel_id"] = $"canal{canal["id"]}",
                        ["title"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Titulo)),
                        ["description"] = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{p.Titulo} en {canal["nombre"]}.")),
                        ["start"] = DateTimeOffset.FromUnixTimeSeconds(p.Inicio).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        ["end"] = DateTimeOffset.FromUnixTimeSeconds(p.Fin).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        ["start_timestamp"] = p.Inicio.ToString(), ["stop_timestamp"] = p.Fin.ToString(),
                        ["now_playing"] = p.Inicio <= ahora && ahora < p.Fin ? 1 : 0,
                        ["has_archive"] = dias > 0 && p.Fin <= ahora && p.Inicio >= ahora - dias * 86400L ? 1 : 0,
                    }).ToArray()),
                });
            }
            default:
                return Results.Json(new JsonArray());
        }
    }

    private static string Base(JsonNode datos) => (string)datos["panel"]!["portales"]![0]!["url"]!;

    private static IResult Categorias(JsonNode lista) => Results.Json(lista.AsArray().Select(c => new JsonObject
    {
        ["category_id"] = (string?)c!["id"], ["category_name"] = (string?)c["nombre"], ["parent_id"] = 0,
    }).ToList());

    private static IEnumerable<JsonNode> Filtrar(JsonNode lista, IQueryCollection q) =>
        lista.AsArray().Select(x => x!).Where(x => !q.ContainsKey("category_id") || (string?)x["categoria"] == q["category_id"]);

    private static JsonNode? Buscar(JsonNode lista, string? id) => lista.AsArray().FirstOrDefault(x => (string?)x!["id"] == id);

    private static string Episodio(string titulo, int siNo)
    {
        var m = System.Text.RegularExpressions.Regex.Match(titulo, @"E(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value).ToString() : siNo.ToString();
    }

    /// <summary>Una hora por programa, en turno con los títulos del canal, desde los días de archivo hasta mañana.</summary>
    private static List<(long Inicio, long Fin, string Titulo)> Guia(JsonNode canal, long ahora)
    {
        var titulos = canal["programas"]!.AsArray().Select(t => (string)t!).ToArray();
        long hora = ahora - ahora % 3600;
        long desde = hora - Math.Max(1, (int)canal["archivo"]!) * 86400L;
        var guia = new List<(long, long, string)>();
        for (long t = desde; t < hora + 86400; t += 3600)
            guia.Add((t, t + 3600, titulos[(int)(t / 3600 % titulos.Length)]));
        return guia;
    }

    private static IResult Medio(HttpContext c, JsonNode datos, string usuario, string clave, string tipo, string id)
    {
        if (!Activa(Cuenta(datos, usuario, clave))) return Results.StatusCode(401);
        bool existe = tipo switch
        {
            "live" => Buscar(datos["canales"]!, id) != null,
            "movie" => Buscar(datos["peliculas"]!, id) != null,
            _ => datos["series"]!.AsArray().Any(s => id.StartsWith((string)s!["id"]!) && id.Length == ((string)s["id"]!).Length + 4),
        };
        return existe ? Enviar(c) : Results.NotFound();
    }

    /// <summary>El tono, con Content-Length y Range, al paso de un servidor de verdad.</summary>
    private static IResult Enviar(HttpContext c) => new Sonido(c.Request.Headers.Range.ToString());

    private sealed class Sonido(string rango) : IResult
    {
        public async Task ExecuteAsync(HttpContext c)
        {
            long desde = 0, hasta = Tono.Length - 1;
            c.Response.Headers.AcceptRanges = "bytes";
            c.Response.ContentType = "audio/wav";
            if (rango.StartsWith("bytes="))
            {
                var partes = rango[6..].Split('-');
                desde = long.TryParse(partes[0], out var d) ? d : 0;
                if (partes.Length > 1 && long.TryParse(partes[1], out var h)) hasta = Math.Min(h, hasta);
                if (desde >= Tono.Length) { c.Response.StatusCode = 416; return; }
                c.Response.StatusCode = 206;
                c.Response.Headers.ContentRange = $"bytes {desde}-{hasta}/{Tono.Length}";
            }
            c.Response.ContentLength = hasta - desde + 1;
            for (long i = desde; i <= hasta; i += 32768)
            {
                await c.Response.Body.WriteAsync(Tono.AsMemory((int)i, (int)Math.Min(32768, hasta - i + 1)), c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
                await Task.Delay(15, c.RequestAborted);
            }
        }
    }

    private static byte[] CrearTono()
    {
        int muestras = Hz * SegundosDeTono;
        var wav = new byte[44 + muestras * 2];
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8); w.Write(36 + muestras * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Hz); w.Write(Hz * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(muestras * 2);
        for (int i = 0; i < muestras; i++) w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / Hz) * 6000));
        return wav;
    }

    /// <summary>Un BMP de un color que sale del nombre: carteles y fondos sin archivos de imagen.</summary>
    private static byte[] Imagen(string nombre)
    {
        const int ancho = 64, alto = 36;
        int tono = nombre.Aggregate(17, (h, ch) => h * 31 + ch) & 0xFFFFFF;
        var bmp = new byte[54 + ancho * alto * 3];
        using var w = new BinaryWriter(new MemoryStream(bmp));
        w.Write("BM"u8); w.Write(bmp.Length); w.Write(0); w.Write(54);
        w.Write(40); w.Write(ancho); w.Write(alto); w.Write((short)1); w.Write((short)24); w.Write(0); w.Write(ancho * alto * 3);
        w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
        for (int i = 0; i < ancho * alto; i++) { w.Write((byte)(tono & 0xFF)); w.Write((byte)(tono >> 8 & 0xFF)); w.Write((byte)(tono >> 16 & 0xFF)); }
        return bmp;
    }
}

public sealed class Miembro
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Avatar { get; set; }
    public bool Borrado { get; set; }
}

/// <summary>La nube del panel, en memoria: miembros por código y cambios por miembro.</summary>
internal sealed class Nube
{
    private readonly Dictionary<string, List<Miembro>> _miembros = new();
    private readonly Dictionary<string, List<JsonNode>> _cambios = new();
    private long _turno;

    public List<Miembro> Miembros(string codigo)
    {
        lock (this) return _miembros.GetValueOrDefault(codigo)?.ToList() ?? [];
    }

    public Miembro? Guardar(string codigo, Miembro miembro)
    {
        lock (this)
        {
            var lista = _miembros.TryGetValue(codigo, out var l) ? l : _miembros[codigo] = [];
            if (miembro.Id.Length == 0)
            {
                miembro.Id = Guid.NewGuid().ToString("N");
                miembro.Borrado = false;
                lista.Add(miembro);
                return miembro;
            }
            var hay = lista.FirstOrDefault(m => m.Id == miembro.Id);
            if (hay == null || hay.Borrado) return null;
            hay.Nombre = miembro.Nombre;
            hay.Avatar = miembro.Avatar;
            return hay;
        }
    }

    public Miembro? Borrar(string codigo, string id)
    {
        lock (this)
        {
            var hay = _miembros.GetValueOrDefault(codigo)?.FirstOrDefault(m => m.Id == id);
            if (hay != null) hay.Borrado = true;
            return hay;
        }
    }

    /// <summary>Cada cambio toma un turno del servidor: así "desde" vale igual en todos los aparatos.</summary>
    public int Anotar(string clave, JsonArray cambios)
    {
        lock (this)
        {
            var lista = _cambios.TryGetValue(clave, out var l) ? l : _cambios[clave] = [];
            foreach (var cambio in cambios)
            {
                if (cambio is not JsonObject objeto) continue;
                objeto["t"] = ++_turno;
                lista.Add(objeto.DeepClone());
            }
            return cambios.Count;
        }
    }

    public List<JsonNode> Desde(string clave, long desde)
    {
        lock (this) return _cambios.GetValueOrDefault(clave)?.Where(c => (long)c["t"]! > desde).Select(c => c.DeepClone()).ToList() ?? [];
    }
}
