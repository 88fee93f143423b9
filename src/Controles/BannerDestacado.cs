using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AllTv.App.Nucleo;
using AllTv.App.Vistas;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AllTv.App.Controles;

/// <summary>"Banda de recomendaciones" del Inicio: películas y series nuevas, grandes, cada una
/// con su descripción y con los botones para reproducirla o abrir más información; cambia sola
/// cada tanto fundiendo la imagen (y acercándola); detrás de la elegida se reproduce su tráiler.</summary>
public sealed class BannerDestacado : Border
{
    /// <summary>Opciones que se guardan, que se alternan unas con otras y (a lo más) las que
    /// el repaso de títulos deja.</summary>
    private const int Cuantos = 7;

    /// <summary>Cuántos títulos se toman, como mucho, para elegir.</summary>
    private const int DeEntre = 120;

    /// <summary>Cuántas opciones se cuestionan a la vez.</summary>
    private const int PreguntasALaVez = 6;

    /// <summary>Cuántas opciones con tráiler bastan; las de después (sin esperar) hacen de
    /// reserva si tardan.</summary>
    private const int Suficientes = 24;

    /// <summary>Segundos que se queda cada opción.</summary>
    private const int SegundosPorTitulo = 32;

    private const int PausaEntrePeticionesMs = 700;

    private readonly ImagenRemota _capaA;
    private readonly ImagenRemota _capaB;
    private bool _enA;
    private readonly Border _etiqueta;
    private readonly TextBlock _titulo;
    private readonly TextBlock _datos;
    private readonly TextBlock _sinopsis;
    private readonly StackPanel _puntos;
    private readonly Icono _iconoFavorito;
    private readonly Grid _lienzo;
    private readonly DispatcherTimer _reloj;
    private readonly List<Elegido> _ciclo = [];
    private int _actual = -1;
    private bool _vivo = true;

    /// <summary>El tráiler arranca así de retrasado.</summary>
    private const int SegundosAntesDelTrailer = 4;

    private readonly VideoEnBitmap _trailer;
    private readonly DispatcherTimer _relojTrailer;

    /// <summary>Si va a pasar a la siguiente opción cuando se acabe el trailer.</summary>
    private bool _trailerMandando;
    private Button? _botonSonido;
    private Icono? _iconoSonido;
    private bool _silencio;

    /// <summary>Los estrenos se buscan desde hace este número de años.</summary>
    private const int AniosAtras = 1;

    public BannerDestacado()
    {
        _capaA = NuevaCapa();
        _capaB = NuevaCapa();
        _etiqueta = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 3, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock { Text = "NUEVO", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
        };
        _titulo = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 660 };
        _datos = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xCE, 0xD6)), Margin = new Thickness(0, 8, 0, 0) };
        _sinopsis = new TextBlock { FontSize = 15, Foreground = new SolidColorBrush(Color.FromRgb(0xDE, 0xE2, 0xE8)), TextWrapping = TextWrapping.Wrap, MaxWidth = 660, MaxHeight = 66, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 12, 0, 0) };
        _puntos = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 20, 0, 0) };

        _iconoFavorito = new Icono { Clave = "IcAddCircle", Width = 22, Height = 22, Color = Brushes.White };

        _lienzo = new Grid();
        _reloj = new DispatcherTimer();
        MinHeight = 260;
        VerticalAlignment = VerticalAlignment.Stretch;
        CornerRadius = new CornerRadius(0);
        ClipToBounds = true;
        // La banda va de borde a borde de la vista.
        Margin = new Thickness(0);
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x18));

        // Tráiler sobre las capas de imagen: que no tape el velo ni el texto ni los botones.
        _trailer = new VideoEnBitmap { Opacity = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _lienzo.Children.Add(_capaA);
        _lienzo.Children.Add(_capaB);
        _lienzo.Children.Add(_trailer);
        _lienzo.Children.Add(Velo());
        _lienzo.Children.Add(VeloArriba());
        _lienzo.Children.Add(VeloAbajo());

        var columna = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            MaxWidth = 700,
            Margin = new Thickness(44, 0, 0, 44)
        };
        columna.Children.Add(_etiqueta);
        columna.Children.Add(_titulo);
        columna.Children.Add(_datos);
        columna.Children.Add(_sinopsis);
        columna.Children.Add(Botones());
        columna.Children.Add(_puntos);
        _lienzo.Children.Add(columna);
        Child = _lienzo;

        // Unsubscribes before subscribing, so a repeated Loaded never attaches the handler twice
        // to the static event.
        Loaded += (_, _) => { RadioServicio.Cambio -= AlCambiarLaRadio; RadioServicio.Cambio += AlCambiarLaRadio; };
        Unloaded += (_, _) => RadioServicio.Cambio -= AlCambiarLaRadio;

        _reloj.Interval = TimeSpan.FromSeconds(SegundosPorTitulo);
        _reloj.Tick += (_, _) => Siguiente();

        // Rueda del mouse sobre la banda: siguiente / anterior.
        PreviewMouseWheel += (_, e) =>
        {
            // With fewer than two options the wheel is left unhandled, so the page underneath can
            // scroll.
            if (_ciclo.Count < 2) return;
            if (e.Delta > 0) Anterior(); else Siguiente();
            e.Handled = true;
        };

        _relojTrailer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SegundosAntesDelTrailer) };
        _relojTrailer.Tick += (_, _) => { _relojTrailer.Stop(); _ = IntentarTrailer(); };
        _trailer.Termino += AlAcabarElTrailer;
    }

    private static ImagenRemota NuevaCapa() => new()
    {
        Stretch = Stretch.UniformToFill,
        AnchoDecodificado = 1920,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        Opacity = 0,
        RenderTransformOrigin = new Point(.5, .5),
        RenderTransform = new ScaleTransform(1, 1)
    };

    private static Rectangle Velo() => new()
    {
        Fill = new LinearGradientBrush(
            [
                new GradientStop(Color.FromArgb(0xE6, 0x0B, 0x0D, 0x12), 0),
                new GradientStop(Color.FromArgb(0xB4, 0x0B, 0x0D, 0x12), 0.26),
                new GradientStop(Color.FromArgb(0x30, 0x0B, 0x0D, 0x12), 0.52),
                new GradientStop(Color.FromArgb(0x00, 0x0B, 0x0D, 0x12), 0.70)
            ], new Point(0, 0), new Point(1, 0))
    };

    /// <summary>Un velo suave por arriba.</summary>
    private static Rectangle VeloArriba() => new()
    {
        VerticalAlignment = VerticalAlignment.Top,
        Height = 150,
        IsHitTestVisible = false,
        Fill = new LinearGradientBrush(
            [
                new GradientStop(Color.FromArgb(0x8C, 0x07, 0x09, 0x0E), 0),
                new GradientStop(Color.FromArgb(0x4E, 0x07, 0x09, 0x0E), 0.40),
                new GradientStop(Color.FromArgb(0x00, 0x07, 0x09, 0x0E), 1.0)
            ], new Point(0, 0), new Point(0, 1))
    };

    /// <summary>Un velo por abajo: el texto y los botones se leen.</summary>
    private static Rectangle VeloAbajo() => new()
    {
        VerticalAlignment = VerticalAlignment.Bottom,
        Height = 130,
        IsHitTestVisible = false,
        Fill = new LinearGradientBrush(
            [
                new GradientStop(Color.FromArgb(0x00, 0x0B, 0x0D, 0x12), 0),
                new GradientStop(Color.FromArgb(0x9A, 0x0B, 0x0D, 0x12), 0.55),
                new GradientStop(Color.FromArgb(0xFF, 0x0B, 0x0D, 0x12), 1.0)
            ], new Point(0, 0), new Point(0, 1))
    };

    private StackPanel Botones()
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };

        var play = new StackPanel { Orientation = Orientation.Horizontal };
        play.Children.Add(new Icono { Clave = "IcPlay", Width = 20, Height = 20, Color = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        play.Children.Add(new TextBlock { Text = "REPRODUCIR", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
        var reproducir = new Button { Style = (Style)Application.Current.FindResource("BotonPlano"), Background = (Brush)Application.Current.FindResource("BotonEntrar"), Height = 46, Padding = new Thickness(24, 0, 26, 0), Content = play };
        reproducir.Click += (_, _) => Reproducir();
        fila.Children.Add(reproducir);

        fila.Children.Add(Redondo(_iconoFavorito, "Agregar a Mi lista", Favorito));
        fila.Children.Add(Redondo(new Icono { Clave = "IcInformation", Width = 22, Height = 22, Color = Brushes.White }, "Más información", Informacion));
        _iconoSonido = new Icono { Clave = "IcVolumeUp", Width = 22, Height = 22, Color = Brushes.White };
        _botonSonido = Redondo(_iconoSonido, "Silenciar el tráiler", AlternarSonido);
        _botonSonido.Visibility = Visibility.Collapsed;
        fila.Children.Add(_botonSonido);
        return fila;
    }

    private static Button Redondo(Icono icono, string ayuda, Action alPulsar)
    {
        var boton = new Button
        {
            Style = (Style)Application.Current.FindResource("BotonPlano"),
            Background = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Width = 46,
            Height = 46,
            Margin = new Thickness(12, 0, 0, 0),
            ToolTip = ayuda,
            Content = icono
        };
        boton.Click += (_, _) => alPulsar();
        return boton;
    }

    private Elegido? Actual() => _actual >= 0 && _actual < _ciclo.Count ? _ciclo[_actual] : null;

    /// <summary>Una película se abre de una vez en el reproductor; una serie abre su ficha.</summary>
    private void Reproducir()
    {
        var opcion = Actual();
        if (opcion == null) return;
        var sesion = Nucleo.Sesion.Actual;
        if (sesion == null) return;
        if (opcion.Item is Pelicula pelicula)
        {
            // Uses "mp4" when the film has no extension.
            var ext = pelicula.Extension.Length > 0 ? pelicula.Extension : "mp4";
            Navegador.Ir(new PantallaReproductor(sesion.Api.UrlPelicula(pelicula.StreamId, ext), opcion.Nombre, opcion.Clave, false));
            return;
        }
        // A series has no single stream, so it opens its page.
        Informacion();
    }

    private void Informacion()
    {
        switch (Actual()?.Item)
        {
            case Pelicula pelicula: Navegador.Ir(new PantallaFichaPelicula(pelicula)); break;
            case Serie serie: Navegador.Ir(new PantallaFichaSerie(serie)); break;
        }
    }

    private void Favorito()
    {
        var opcion = Actual();
        if (opcion == null) return;
        Nucleo.Sesion.Actual?.AlternarFavorito(opcion.Clave);
        ActualizarFavorito();
    }

    private void ActualizarFavorito()
    {
        var clave = Actual()?.Clave ?? "";
        var dentro = clave.Length > 0 && Nucleo.Sesion.Actual?.EsFavorito(clave) == true;
        _iconoFavorito.Clave = dentro ? "IcCheckCircle" : "IcAddCircle";
        _iconoFavorito.Color = dentro ? (Brush)Application.Current.FindResource("Naranja") : Brushes.White;
        if (_iconoFavorito.Parent is FrameworkElement boton) boton.ToolTip = dentro ? "Quitar de Mi lista" : "Agregar a Mi lista";
    }

    /// <summary>Arma la banda: de una vez pone cualquier opción viable (que enseñe texto y
    /// fondo) para que aparezca rápido y con relleno, y mientras pone, busca más; si para el
    /// repaso aparecen otras quiere decir que había mejores. Además toma las que terminen
    /// trayendo tráiler.</summary>
    public async void Iniciar()
    {
        try { await Armar(); }
        catch (Exception ex) { Nucleo.Almacen.Apuntar("banda del Home", ex); }
    }

    private async Task Armar()
    {
        var sesion = Nucleo.Sesion.Actual;
        if (sesion == null) return;

        // Se empieza por lo que guardó la última vez en ese perfil, para que al abrir el Home
        // esté ahí sin esperar la red.
        Sembrar(sesion);

        var candidatos = await OrdenarPorVideo(Candidatos(sesion));
        // Las opciones que no traen tráiler ya no se rechazan: con tráiler van primero.
        Trailers.Guardar();
        // Trailers.Guardar runs before this check, so lookups already made are kept even if the
        // band stopped meanwhile.
        if (!_vivo) return;

        var frescos = new List<Elegido>();
        foreach (var candidato in candidatos)
        {
            if (!_vivo || frescos.Count >= Cuantos) break;
            var elegida = await Ficha(sesion, candidato);
            // After the await, the band may have been stopped; in that case nothing more is added
            // or saved.
            if (!_vivo) return;
            if (elegida != null)
            {
                frescos.Add(elegida);
                // Se guarda cada vez, para que al abrir la próxima vez haya algo que mostrar.
                GuardarBanda(sesion, frescos);
                Nucleo.Almacen.AnotarFondo(sesion.Perfil.Id, Guardado(elegida));
                // Lo primero que quede usable, ya.
                if (_ciclo.Count < frescos.Count)
                {
                    _ciclo.Add(elegida);
                    // The first usable pick starts the band. When seeded options were already on
                    // screen, this path is not taken.
                    if (_ciclo.Count == 1)
                    {
                        Visibility = Visibility.Visible;
                        Mostrar(0);
                        _reloj.Start();
                    }
                    else ActualizarPuntos();
                }
            }
            // Waits between detail requests, even after a rejected candidate, so the queries are
            // spread out.
            await Task.Delay(PausaEntrePeticionesMs);
        }
        if (!_vivo || frescos.Count == 0) return;

        Refrescar(frescos);
    }

    private static void GuardarBanda(Nucleo.Sesion sesion, List<Elegido> frescos)
    {
        // Fewer than two picks are never saved, so a single result never overwrites a fuller saved
        // band from last time.
        if (frescos.Count < 2) return;
        Nucleo.Almacen.GuardarBanda(sesion.Perfil.Id, frescos.Select(Guardado).ToList());
    }

    private static FondoGuardado Guardado(Elegido elegido) => new()
    {
        Clave = elegido.Clave,
        Imagen = elegido.Fondo,
        Titulo = elegido.Nombre,
        Linea = elegido.Linea,
        Sinopsis = elegido.Sinopsis
    };

    /// <summary>Pone de una vez las opciones de la vez pasada: la banda aparece con texto de
    /// verdad desde el primer momento, y el repaso después las cambia si hay cosas mejores.</summary>
    private void Sembrar(Nucleo.Sesion sesion)
    {
        // Seeds only an empty band, so calling Iniciar again does not duplicate saved options.
        if (_ciclo.Count > 0) return;
        foreach (var guardada in Nucleo.Almacen.Banda(sesion.Perfil.Id))
        {
            if (_ciclo.Count >= Cuantos) break;
            // Entries without an image or synopsis are skipped. An entry whose key no longer
            // resolves in the catalogue is skipped too.
            if (guardada.Imagen.Length == 0 || guardada.Sinopsis.Length == 0) continue;
            var item = EnElCatalogo(sesion, guardada.Clave);
            if (item == null) continue;
            _ciclo.Add(new Elegido(item, guardada.Titulo, guardada.Imagen, guardada.Sinopsis, guardada.Linea, guardada.Clave));
        }
        if (_ciclo.Count == 0) return;
        Visibility = Visibility.Visible;
        Mostrar(0);
        _reloj.Start();
    }

    private static object? EnElCatalogo(Nucleo.Sesion sesion, string clave)
    {
        // A key has the form "kind:id" and is split only at the first colon, so an id may itself
        // contain colons. "series" looks up series and any other kind looks up films.
        var trozos = clave.Split(':', 2);
        if (trozos.Length != 2) return null;
        return trozos[0] == "series" ? sesion.Catalogo.Series.FirstOrDefault(x => x.SeriesId == trozos[1])
                                     : sesion.Catalogo.Peliculas.FirstOrDefault(x => x.StreamId == trozos[1]);
    }

    /// <summary>Sin cambiar lo que se está viendo: por el mismo título actualiza/guarda lo
    /// nuevo, lo que sobre entra después y lo que falte queda en espera.</summary>
    private void Refrescar(List<Elegido> frescos)
    {
        for (var i = 0; i < frescos.Count; i++)
        {
            if (i < _ciclo.Count)
            {
                // The option on screen is never replaced, so title, text and backdrop never change
                // under the viewer. Its slot keeps the seeded version until the next refresh.
                if (i != _actual) _ciclo[i] = frescos[i];
            }
            else _ciclo.Add(frescos[i]);
        }
        ActualizarPuntos();
    }

    /// <summary>Con tráiler primero: se vienen preguntando por baches (grupos pequeños y en
    /// paralelo) hasta juntar las que ya sirven; las que no traen tráiler se van después, en
    /// el orden que tenían, como reserva.</summary>
    private static async Task<List<object>> OrdenarPorVideo(List<object> candidatos)
    {
        var conVideo = new List<object>();
        var sinVideo = new List<object>();
        // Asks in groups of PreguntasALaVez, all at once within a group. It stops once Suficientes
        // with a trailer are found, so it can overshoot by up to one group (at most 29).
        for (var i = 0; i < candidatos.Count && conVideo.Count < Suficientes; i += PreguntasALaVez)
        {
            var grupo = candidatos.Skip(i).Take(PreguntasALaVez).ToList();
            var datos = await Task.WhenAll(grupo.Select(async c => (Item: c, Url: await Trailers.DireccionAsync(ClaveDe(c)))));
            foreach (var (item, url) in datos)
                (url != null ? conVideo : sinVideo).Add(item);
        }
        // Candidates never asked about keep their original order after the asked ones. Example:
        // with 200 candidates and 24 found with trailers after 30 were asked, those 30 come first
        // (with trailer, then without) and the other 170 follow.
        return conVideo.Concat(sinVideo).Concat(candidatos.Skip(conVideo.Count + sinVideo.Count)).ToList();
    }

    private static string ClaveDe(object candidato) => candidato switch
    {
        Pelicula pelicula => "movie:" + pelicula.StreamId,
        Serie serie => "series:" + serie.SeriesId,
        _ => ""
    };

    /// <summary>Candidatos a la banda: películas y series estrenadas desde hace
    /// <see cref="AniosAtras"/> años, en orden al azar; si no llegan a dos, las más nuevas del
    /// catálogo, también al azar.</summary>
    private static List<object> Candidatos(Nucleo.Sesion sesion)
    {
        // Example: in year 2025 with AniosAtras = 1, titles from 2024 on count as recent.
        var desde = DateTime.Now.Year - AniosAtras;
        var peliculas = sesion.Catalogo.Peliculas
            .Where(p => p.StreamId.Length > 0)
            .Select(p => (item: (object)p, anio: AnioDelNombre(p.Nombre), epoch: Epoch(p.Agregado)));
        var series = sesion.Catalogo.Series
            .Where(s => s.SeriesId.Length > 0)
            .Select(s => (item: (object)s, anio: AnioDeTexto(s.Estreno), epoch: Epoch(s.Agregado)));
        var titulos = peliculas.Concat(series).ToList();
        // Titles with no readable year get 0, so they never count as recent.
        var nuevos = titulos.Where(x => x.anio >= desde).OrderBy(_ => Random.Shared.Next()).Take(DeEntre).Select(x => x.item).ToList();
        // With fewer than two recent titles, it falls back to the newest DeEntre titles by year,
        // then by added epoch, shuffled. An empty catalogue yields an empty list.
        if (nuevos.Count >= 2) return nuevos;
        return titulos.OrderByDescending(x => x.anio).ThenByDescending(x => x.epoch).Take(DeEntre).OrderBy(_ => Random.Shared.Next()).Select(x => x.item).ToList();
    }

    private static long Epoch(string texto) => long.TryParse(texto, out var n) ? n : 0L;

    private static int AnioDeTexto(string texto)
    {
        if (texto.Length < 4) return 0;
        // Only the first four characters are read. Example: "2021-05-03" gives 2021, and
        // "21/05/2021" gives 0.
        return int.TryParse(texto[..4], out var n) && n >= 1900 && n <= 2100 ? n : 0;
    }

    private static int AnioDelNombre(string nombre)
    {
        var mejor = 0;
        // When several "(yyyy)" groups appear, the last one within 1900–2100 wins. Example: "X
        // (1999) (2021)" gives 2021.
        foreach (Match m in Regex.Matches(nombre, @"\((\d{4})\)"))
            if (int.TryParse(m.Groups[1].Value, out var n) && n >= 1900 && n <= 2100) mejor = n;
        return mejor;
    }

    private static async Task<Elegido?> Ficha(Nucleo.Sesion sesion, object candidato)
    {
        try
        {
            switch (candidato)
            {
                case Pelicula pelicula:
                {
                    var info = await sesion.Api.FichaPeliculaAsync(pelicula.StreamId);
                    // A pick needs both a backdrop and a synopsis. Without them it returns null
                    // and the caller moves on to the next candidate.
                    if (info == null || info.Fondo.Length == 0 || info.Sinopsis.Length == 0) return null;
                    var linea = Linea("Película", info.Estreno, info.Genero, info.Duracion, info.Nota);
                    return new Elegido(pelicula, info.Nombre, info.Fondo, info.Sinopsis, linea, "movie:" + pelicula.StreamId);
                }
                case Serie serie:
                {
                    var info = await sesion.Api.FichaSerieAsync(serie.SeriesId);
                    if (info == null || info.Fondo.Length == 0 || info.Sinopsis.Length == 0) return null;
                    // Example: 0 seasons shows nothing in the line, 1 shows "1 temporada", and 3
                    // shows "3 temporadas".
                    var medios = info.Temporadas.Count switch { 0 => "", 1 => "1 temporada", var n => n + " temporadas" };
                    var linea = Linea("Serie", info.Estreno, info.Genero, medios, info.Nota);
                    return new Elegido(serie, info.Nombre, info.Fondo, info.Sinopsis, linea, "series:" + serie.SeriesId);
                }
            }
        }
        catch { /* este candidato no se pudo; se prueba el siguiente */ }
        return null;
    }

    private sealed record Elegido(object Item, string Nombre, string Fondo, string Sinopsis, string Linea, string Clave);

    /// <summary>Cuando se está viendo otra cosa: se para del todo y se quita el trailer.</summary>
    public void Detener()
    {
        _vivo = false;
        _reloj.Stop();
        _relojTrailer.Stop();
        QuitarTrailer();
    }

    public void Reanudar()
    {
        // No se prende sola detrás de una radio (quedó parada arriba).
        if (_vivo || RadioServicio.Sonando) return;
        _vivo = true;
        if (_ciclo.Count == 0) return;
        // Stop and then Start make each timer count its full interval from now.
        _reloj.Stop();
        _reloj.Start();
        _relojTrailer.Stop();
        _relojTrailer.Start();
    }

    /// <summary>La radio se pone o se para encima (si está viendo el Inicio): la banda calla;
    /// al pararse y haber vuelto a ella, vuelve sola.</summary>
    private void AlCambiarLaRadio()
    {
        // While unloaded, radio changes are ignored; the handler is attached again on Loaded.
        if (!IsLoaded) return;
        if (RadioServicio.Sonando)
        {
            // Already stopped, for example by Detener, so there is nothing to quiet here.
            if (!_vivo) return;
            _vivo = false;
            _reloj.Stop();
            _relojTrailer.Stop();
            QuitarTrailer();
        }
        else Reanudar();
    }

    private void Siguiente()
    {
        if (_ciclo.Count < 2) return;
        Mostrar((_actual + 1) % _ciclo.Count);
        Recontar();
    }

    private void Anterior()
    {
        if (_ciclo.Count < 2) return;
        Mostrar((_actual - 1 + _ciclo.Count) % _ciclo.Count);
        Recontar();
    }

    private void Recontar()
    {
        if (!_vivo) return;
        _reloj.Stop();
        _reloj.Start();
    }

    private void Mostrar(int indice)
    {
        if (indice < 0 || indice >= _ciclo.Count) return;
        _actual = indice;
        var opcion = _ciclo[indice];
        _titulo.Text = opcion.Nombre;
        _datos.Text = opcion.Linea;
        _sinopsis.Text = opcion.Sinopsis;
        ActualizarFavorito();
        ActualizarPuntos();
        Fundir(opcion.Fondo);

        // En esta opción IntentarTrailer busca y agrega el trailer, si lo tiene.
        _trailerMandando = false;
        QuitarTrailer();
        _relojTrailer.Stop();
        if (_vivo) _relojTrailer.Start();
    }

    /// <summary>Si la opción actual trae trailer, lo pone detrás (con o sin sonido, según lo
    /// elegido); si no, se queda la foto de fondo.</summary>
    private async Task IntentarTrailer()
    {
        if (!_vivo || _actual < 0 || _actual >= _ciclo.Count) return;
        // Mientras capa la radio, no se prende.
        if (RadioServicio.Sonando) return;
        var elegida = _ciclo[_actual];
        // ConfigureAwait(true) resumes on the UI thread, which is needed to touch _ciclo, the
        // timers and the controls.
        var url = await Trailers.DireccionAsync(elegida.Clave).ConfigureAwait(true);
        if (!_vivo || url == null) return;
        // Si ya se cambió de opción, no se pone aquí.
        if (_actual < 0 || _actual >= _ciclo.Count || _ciclo[_actual].Clave != elegida.Clave) return;
        // Se busca su subtítulo, si lo hay.
        var subtitulo = await Trailers.SubtituloAsync(url).ConfigureAwait(true);
        if (!_vivo || Actual()?.Clave != elegida.Clave) return;
        // The radio is checked again because it may have started during the awaits.
        var silenciado = _silencio || RadioServicio.Sonando;
        _trailer.Reproducir(url, silenciado, subtitulo);
        if (_iconoSonido != null) _iconoSonido.Clave = silenciado ? "IcVolumeOff" : "IcVolumeUp";
        if (_botonSonido != null) _botonSonido.Visibility = Visibility.Visible;

        // El trailer manda la marcha: el reloj de las opciones no corre mientras se ve; al
        // acabarse, la banda pasa a la siguiente opción.
        _reloj.Stop();
        _trailerMandando = true;

        // Se muestra en cuanto trae imagen (si no trae, se queda la foto).
        var espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        var intentos = 0;
        espera.Tick += (_, _) =>
        {
            intentos++;
            if (_trailer.HayImagen)
            {
                espera.Stop();
                _trailer.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(900) });
            }
            else if (intentos > 40 || !_vivo)
            {
                // Ya tardó y no trae imagen: la banda sigue como al acabarse el tráiler, si aún es su opción.
                espera.Stop();
                if (Actual()?.Clave == elegida.Clave) AlAcabarElTrailer();
            }
        };
        espera.Start();
    }

    /// <summary>Prende o apaga el sonido del tráiler; queda así para las próximas opciones.</summary>
    private void AlternarSonido()
    {
        _silencio = !_silencio;
        _trailer.Silenciado = _silencio;
        if (_iconoSonido != null) _iconoSonido.Clave = _silencio ? "IcVolumeOff" : "IcVolumeUp";
        if (_botonSonido != null) _botonSonido.ToolTip = _silencio ? "Activar el sonido del tráiler" : "Silenciar el tráiler";
    }

    /// <summary>Al acabarse el tráiler (no por otro motivo): se pasa a la siguiente opción.</summary>
    private void AlAcabarElTrailer()
    {
        // Only advances when this trailer took over the pace. Otherwise the option timer simply
        // restarts.
        var venciendo = _trailerMandando;
        _trailerMandando = false;
        QuitarTrailer();
        if (!_vivo) return;
        if (venciendo && _ciclo.Count > 1) Siguiente();
        else Recontar();
    }

    /// <summary>Quita el tráiler (fuera de su fundido) y lo para.</summary>
    private void QuitarTrailer()
    {
        // Clearing the animation with null first is needed, because an active animation would
        // override the plain Opacity value.
        _trailer.BeginAnimation(OpacityProperty, null);
        _trailer.Opacity = 0;
        _trailer.Parar();
        if (_botonSonido != null) _botonSonido.Visibility = Visibility.Collapsed;
    }

    private void Fundir(string url)
    {
        var entra = _enA ? _capaB : _capaA;
        var sale = _enA ? _capaA : _capaB;
        // The two layers alternate, so the old image fades out while the new one fades in on top.
        _enA = !_enA;

        entra.Url = url;
        var duracion = TimeSpan.FromMilliseconds(1500);
        entra.BeginAnimation(OpacityProperty, new DoubleAnimation { From = 0, To = 1, Duration = duracion });
        // Starts from the current opacity, so a layer caught halfway through a fade never jumps.
        sale.BeginAnimation(OpacityProperty, new DoubleAnimation { From = sale.Opacity, To = 0, Duration = duracion });
        Acercar(entra);
    }

    private static void Acercar(UIElement capa)
    {
        if (capa.RenderTransform is not ScaleTransform escala) return;
        // The zoom lasts 34 s, a little longer than SegundosPorTitulo (32), so the image is still
        // moving when the option changes.
        var zoom = new DoubleAnimation { From = 1, To = 1.1, Duration = TimeSpan.FromSeconds(34) };
        escala.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
        escala.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
    }

    private void ActualizarPuntos()
    {
        // The dots are rebuilt only when the count changes; otherwise only their colour and width
        // are updated.
        if (_puntos.Children.Count != _ciclo.Count)
        {
            _puntos.Children.Clear();
            for (var i = 0; i < _ciclo.Count; i++)
            {
                var punto = new Border
                {
                    Height = 7,
                    Width = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Ir a esta recomendación"
                };
                var cual = i; // copia para el clic
                punto.MouseLeftButtonUp += (_, _) =>
                {
                    // Guards against stale dots: the list may have changed size since this dot was
                    // created.
                    if (cual == _actual || cual >= _ciclo.Count) return;
                    Mostrar(cual);
                    Recontar();
                };
                _puntos.Children.Add(punto);
            }
        }
        for (var i = 0; i < _puntos.Children.Count; i++)
        {
            if (_puntos.Children[i] is not Border punto) continue;
            var actual = i == _actual;
            punto.Background = actual ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x8A, 0xFF, 0xFF, 0xFF));
            punto.BeginAnimation(WidthProperty, new DoubleAnimation { To = actual ? 24 : 7, Duration = TimeSpan.FromMilliseconds(280), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    internal static string Linea(string tipo, string estreno, string genero, string medio, string nota)
    {
        var partes = new List<string> { tipo };
        var anio = estreno.Length >= 4 ? estreno[..4] : "";
        if (anio.Length == 4 && anio.All(char.IsDigit)) partes.Add(anio);
        if (genero.Length > 0)
        {
            var primero = genero.Split(',')[0].Trim();
            if (primero.Length > 0) partes.Add(primero);
        }
        if (medio.Length > 0) partes.Add(medio);
        // Parsed with invariant culture, so "7.5" reads the same on any system locale. Example:
        // "7.5" shows "7.5", while "0" or text that does not parse is left out.
        if (double.TryParse(nota, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var puntaje) && puntaje > 0)
            partes.Add(puntaje.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        return string.Join("   ·   ", partes);
    }
}
