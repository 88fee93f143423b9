using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AllTv.App.Nucleo;

namespace AllTv.App;

public partial class App : Application
{
    private static Mutex? _unicaInstancia;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ALL TV es de una sola ventana: abrir otra no sirve para nada.
        // Si es una segunda copia por error, la que ya está se trae al frente y esta se cierra.
        // Si alguien quiere dos a la vez, lo pide con la variable de entorno: el código la respeta.
        bool unica = Environment.GetEnvironmentVariable("ALLTV_MULTI") != "1";
        // The named mutex is created even when ALLTV_MULTI is "1", so a later copy still sees
        // soyLaPrimera false; only the check below is skipped. The field keeps the mutex alive for
        // the whole run.
        _unicaInstancia = new Mutex(initiallyOwned: true, name: "ALLTV_Windows_UnaSolaInstancia", out bool soyLaPrimera);
        if (unica && !soyLaPrimera)
        {
            // The other copy is raised before this one shuts down, so the user lands on the window
            // that is already open.
            TraerAlFrenteLaOtra();
            Shutdown();
            return;
        }

        // The render mode is set here, before the main window is shown.
        if (Almacen.Ajustes.DibujadoPorSoftware)
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        Almacen.LimpiarHuerfanos();

        VolumenApp.Arreglar(menor: 0.30f, mayor: 1.00f);

        // Si dejaste algo bajándose de la última vez, sigue solo.
        Descargas.Reanudar();

        // La radio es de la app, no de la pantalla: se calienta ya.
        RadioServicio.Precalentar();

        // El catálogo se carga detrás de la selección de usuario:
        // así la pantalla siguiente ya lo tiene y no se queda esperándolo.
        Almacen.PrecargarCatalogo(Almacen.Ajustes.PerfilActivo);

        // Si algo falla, la app dice qué y sigue en pie; sin esto se cerraría de golpe.
        DispatcherUnhandledException += AlFallar;
        // Errors off the UI thread cannot be marked handled; they are only written to the log, and
        // a null or non-Exception object is skipped by Anotar.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Anotar(args.ExceptionObject as Exception, "dominio");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Lo que quede por subir a la nube, antes de cerrar.
        Nube.SubirAntesDeSalir();
        base.OnExit(e);
    }

    /// <summary>la ventana de la app que ya estaba abierta, al frente y restaurada si andaba minimizada</summary>
    private static void TraerAlFrenteLaOtra()
    {
        try
        {
            Process esta = Process.GetCurrentProcess();
            foreach (Process otra in Process.GetProcessesByName(esta.ProcessName))
            {
                // The current process and copies with no main window yet are skipped; only the
                // first copy that has a window is raised.
                if (otra.Id == esta.Id || otra.MainWindowHandle == IntPtr.Zero) continue;
                if (IsIconic(otra.MainWindowHandle)) ShowWindow(otra.MainWindowHandle, 9);   // restaurar si estaba minimizada
                SetForegroundWindow(otra.MainWindowHandle);
                return;
            }
        }
        catch { }   // si no se puede, se cierra igual y ya está abierta la otra
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr ventana);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr ventana, int como);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr ventana);

    private void AlFallar(object remitente, DispatcherUnhandledExceptionEventArgs e)
    {
        Anotar(e.Exception, "interfaz");
        MessageBox.Show(
            $"Algo ha fallado:\n\n{e.Exception.Message}\n\nEl detalle queda en:\n{RutaRegistro}",
            "ALL TV", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the error handled keeps the app running after the message box.
        e.Handled = true;
    }

    private static void Anotar(Exception? fallo, string origen)
    {
        if (fallo == null) return;
        // Logging must never throw from inside the crash handlers, so every file error is
        // swallowed.
        try
        {
            Directory.CreateDirectory(Almacen.Carpeta);
            File.AppendAllText(RutaRegistro, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{origen}] {fallo}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    public static string RutaRegistro => Path.Combine(Almacen.Carpeta, "errores.log");
}
