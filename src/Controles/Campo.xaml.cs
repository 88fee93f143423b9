/*
 * A labeled input that shows a placeholder while empty and, when EsClave is set, swaps its text
 * box for a password box plus an eye button that toggles between them. Both boxes hold the same
 * text: password typing is copied into the text box while hidden, so TextoCambiado, raised only
 * from the text box, fires in either mode. Texto reads the box in use and writes both.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AllTv.App.Controles;

public partial class Campo : UserControl
{
    public static readonly DependencyProperty IconoClaveProperty =
        DependencyProperty.Register(nameof(IconoClave), typeof(string), typeof(Campo),
            new PropertyMetadata("", (d, e) => ((Campo)d).IconoCampo.Clave = (string)e.NewValue));

    public static readonly DependencyProperty TextoMarcadorProperty =
        DependencyProperty.Register(nameof(TextoMarcador), typeof(string), typeof(Campo),
            new PropertyMetadata("", (d, e) => ((Campo)d).Marcador.Text = (string)e.NewValue));

    public static readonly DependencyProperty EsClaveProperty =
        DependencyProperty.Register(nameof(EsClave), typeof(bool), typeof(Campo),
            new PropertyMetadata(false, (d, e) => ((Campo)d).AplicarModoClave((bool)e.NewValue)));

    private bool _claveVisible;

    public event EventHandler? TextoCambiado;

    public Campo()
    {
        InitializeComponent();
        // This handler runs for direct typing and for text copied from the password box.
        Entrada.TextChanged += (_, _) =>
        {
            ActualizarMarcador();
            TextoCambiado?.Invoke(this, EventArgs.Empty);
        };
        EntradaClave.PasswordChanged += (_, _) =>
        {
            // The copy happens only while the password box is the one shown; in visible mode the
            // text box is the one being edited.
            if (!_claveVisible)
            {
                Entrada.Text = EntradaClave.Password;
            }
            ActualizarMarcador();
        };
    }

    public string IconoClave { get => (string)GetValue(IconoClaveProperty); set => SetValue(IconoClaveProperty, value); }
    public string TextoMarcador { get => (string)GetValue(TextoMarcadorProperty); set => SetValue(TextoMarcadorProperty, value); }
    public bool EsClave { get => (bool)GetValue(EsClaveProperty); set => SetValue(EsClaveProperty, value); }
    public string Texto
    {
        // With EsClave true and the eye closed, the password value is returned; otherwise the text
        // box is read.
        get => EsClave && !_claveVisible ? EntradaClave.Password : Entrada.Text;
        set
        {
            Entrada.Text = value;
            // This write raises PasswordChanged, which may copy the same value into Entrada again.
            EntradaClave.Password = value;
            ActualizarMarcador();
        }
    }

    /// <summary>
    /// This hides UserControl.Focus so that focus goes to whichever inner box is visible.
    /// </summary>
    public new void Focus()
    {
        if (EsClave && !_claveVisible)
        {
            EntradaClave.Focus();
            return;
        }
        Entrada.Focus();
    }

    private void AplicarModoClave(bool esClave)
    {
        BotonOjo.Visibility = esClave ? Visibility.Visible : Visibility.Collapsed;
        Entrada.Visibility = esClave ? Visibility.Collapsed : Visibility.Visible;
        EntradaClave.Visibility = esClave ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AlPulsarOjo(object remitente, RoutedEventArgs e)
    {
        // The flag flips before copying so the PasswordChanged raised by the write to
        // EntradaClave.Password sees hidden mode and copies the same text back.
        _claveVisible = !_claveVisible;
        if (_claveVisible)
        {
            Entrada.Text = EntradaClave.Password;
            Entrada.Visibility = Visibility.Visible;
            EntradaClave.Visibility = Visibility.Collapsed;
            IconoOjo.Clave = "IcLoginVisibility";
        }
        else
        {
            EntradaClave.Password = Entrada.Text;
            Entrada.Visibility = Visibility.Collapsed;
            EntradaClave.Visibility = Visibility.Visible;
            IconoOjo.Clave = "IcLoginVisibilityOff";
        }
        ActualizarMarcador();
    }

    private void ActualizarMarcador()
    {
        // This reads through Texto, so the placeholder follows the box in use.
        var vacio = string.IsNullOrEmpty(Texto);
        Marcador.Visibility = vacio ? Visibility.Visible : Visibility.Collapsed;
    }
}
