using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace AppInstaller
{
    /// <summary>
    /// Lógica de interacción para FrmLicencia.xaml
    /// </summary>
    public partial class FrmLicencia : Window
    {
        public FrmLicencia()
        {
            // Must run first, because RectTitulo, TxtLicencia and BtnCerrar are null until the
            // XAML is built.
            InitializeComponent();

            // Events Handlers
            this.Loaded += FrmLicencia_Loaded;

            // Mover la ventana
            RectTitulo.MouseLeftButtonDown += (sender, e) => { DragMove(); };

            // Botón de salir
            BtnCerrar.Click += (sender, e) => { this.DialogResult = true; };
        }

        // Cuando carga el form
        private void FrmLicencia_Loaded(object sender, RoutedEventArgs e)
        {
            // The EULA resource must hold RTF markup, or Load with DataFormats.Rtf throws.
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(Properties.Resources.EULA));
            TxtLicencia.Selection.Load(ms, DataFormats.Rtf);
        }
    }
}
