/*
 * Drives a WPF window that either installs or uninstalls an application, depending on what
 * ComprobacionEstado.RealizarComprobaciones reports from the command line. The single
 * resultadoComprobacion object holds all shared state: it is filled once when the window loads,
 * bound as the DataContext, and then read and changed by every handler. An install downloads a zip
 * into a fresh temporary folder and extracts it. It then runs the actions listed under App/Install
 * in the extracted appinfo.xml, copies the installer and that appinfo.xml into the destination,
 * and registers an uninstall entry. An uninstall later reads App/Uninstall from the copied
 * appinfo.xml and undoes those steps.
 */
using AppInstaller.Clases;
using static AppVersions.Library.Version;
using CSharpLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace AppInstaller
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until ComprobarVersion finishes its checks. The handlers dereference it directly,
        /// and it is also the DataContext that the XAML bindings read from.
        /// </summary>
        private ComprobacionEstado resultadoComprobacion;

        /// <summary>
        /// Only wires events here; the version check is deferred to Loaded so the window and its
        /// checking overlay are on screen before the asynchronous work starts.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Loaded += (sender, e) => ComprobarVersion();

            // Lets the user drag the window by its title rectangle.
            RectTitulo.MouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e) { DragMove(); };
            BtnCerrar.Click += delegate (object sender, RoutedEventArgs e) { Application.Current.Shutdown(); };

            LblLicencia1.MouseLeftButtonUp += LblLicencia1_MouseLeftButtonUp;
            LblLicencia2.MouseLeftButtonUp += LblLicencia2_MouseLeftButtonUp;
            BtnBuscarRuta.Click += BtnBuscarRuta_Click;
            BtnBuscarSage50.Click += BtnBuscarSage50_Click;
            BtnInstalar.Click += BtnInstalar_Click;
            BtnDesinstalar.Click += BtnDesinstalar_Click;
        }

        /// <summary>
        /// Async void because it runs as a Loaded handler. The window stays usable only once the
        /// checks succeed; a null result or a non-empty InfoError closes the application.
        /// </summary>
        public async void ComprobarVersion()
        {
            GrdComprobandoVersion.Visibility = Visibility.Visible;

            LblNombreAplicacion.Text = Properties.Resources.AppName;
            TxtNombreBD.Text = Properties.Resources.DefaultDB;
            // Receives the raw command-line arguments, including the executable path at index 0,
            // and decides from them whether this run installs or uninstalls.
            resultadoComprobacion = await ComprobacionEstado.RealizarComprobaciones(Environment.GetCommandLineArgs());

            if(resultadoComprobacion != null)
            {
                // An empty InfoError is the success marker; any text is shown to the user as the
                // reason for shutting down.
                if(resultadoComprobacion.InfoError == "")
                {
                    // A Config.cfg under the common application data folder means an earlier
                    // install saved its destination there. The run is then treated as an update
                    // and the whole file text becomes the path; otherwise ObtenerRuta derives one
                    // from the current RutaInstalacion.
                    if(File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID + @"\Config.cfg"))
                    {
                        resultadoComprobacion.EsActualizacion = true;
                        resultadoComprobacion.RutaInstalacion = File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID + @"\Config.cfg");
                    }
                    else
                        resultadoComprobacion.RutaInstalacion = await resultadoComprobacion.ObtenerRuta(resultadoComprobacion.RutaInstalacion);

                    // Set only after RutaInstalacion is final, so the bound path field shows the
                    // resolved value from the first render.
                    DataContext = resultadoComprobacion;

                    // An Instalacion run hides the uninstall button, while a Desinstalacion run
                    // only relabels the window. Any other value leaves the layout as the XAML
                    // defines it.
                    switch (resultadoComprobacion.TipoInstalacion)
                    {
                        case ComprobacionEstado.TipoDeInstalacion.Instalacion:
                            BtnDesinstalar.Visibility = Visibility.Collapsed;
                            break;
                        case ComprobacionEstado.TipoDeInstalacion.Desinstalacion:
                            LblTitulo.Text = "DESINSTALACIÓN DE APLICACIÓN";
                            Title = "Desinstalación de aplicación";
                            break;
                    }
                }
                else
                {
                    MessageBox.Show(resultadoComprobacion.InfoError, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Shutdown does not stop this method, so the overlay line below still runs
                    // before the application exits.
                    Application.Current.Shutdown();
                }

                // The overlay is hidden once the checks are done, on both the success and the
                // error branch.
                GrdComprobandoVersion.Visibility = Visibility.Collapsed;
            }
            else
                Application.Current.Shutdown();
        }

        private void LblLicencia1_MouseLeftButtonUp(object sender,MouseButtonEventArgs e)
        {
            // Clicking the label flips the acceptance flag rather than setting it, so a second
            // click withdraws acceptance.
            resultadoComprobacion.LicenciaAceptada = !resultadoComprobacion.LicenciaAceptada;
        }

        private void LblLicencia2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Owner makes the license dialog modal over this window and centred relative to it;
            // ShowDialog blocks until the user closes it.
            FrmLicencia f = new FrmLicencia() { Owner = this };
            f.ShowDialog();
            f.Close();
        }

        private void BtnBuscarRuta_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker, since WPF offers none. Cancelling leaves
            // RutaInstalacion unchanged.
            System.Windows.Forms.FolderBrowserDialog dialogoCarpeta = new System.Windows.Forms.FolderBrowserDialog();

            if(dialogoCarpeta.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The default folder name is appended to the chosen folder. For example, picking
                // C:\Apps gives C:\Apps\<DefaultFolder>, so the install never goes straight into
                // the picked folder.
                resultadoComprobacion.RutaInstalacion = dialogoCarpeta.SelectedPath + @"\" + Properties.Resources.DefaultFolder;
            }
        }

        /// <summary>
        /// Fills InstalacionSage50 from a client folder the user picks. InstalacionSage50.Mensaje
        /// is the outcome flag: an empty string means success, and any text is shown as a warning
        /// at the end.
        /// </summary>
        private async void BtnBuscarSage50_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialogoCarpeta = new System.Windows.Forms.FolderBrowserDialog();
            // The folder must already exist as a client installation, so creating a new one is not
            // offered.
            dialogoCarpeta.ShowNewFolderButton = false;
            if (dialogoCarpeta.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {

                    // CONFIG.INI in the chosen client folder names the server folder on the line
                    // after the [SERVIDOR] header.
                    if(File.Exists(dialogoCarpeta.SelectedPath + @"\CONFIG.INI"))
                    {
                        string pathServidor = "";

                        string[] strLineas = File.ReadAllLines(dialogoCarpeta.SelectedPath + @"\CONFIG.INI");
                        for (int i = 0; i < strLineas.Length; i++)
                        {
                            // ToUpper makes the header match case-insensitively, so [Servidor]
                            // also matches, but spaces around the header stop the match.
                            if (strLineas[i].ToUpper() == "[SERVIDOR]")
                            {
                                // The next line is taken verbatim as the server path. If the
                                // header is the last line, indexing past the end throws, and the
                                // outer catch shows that exception's message as the warning.
                                pathServidor = strLineas[i + 1];
                                break;
                            }

                        }

                        // An empty pathServidor means the header was never found; a header
                        // followed by an empty line ends up here too.
                        if (pathServidor != "")
                        {
                            //Obtenemos conexiones del servidor
                            if(File.Exists(pathServidor + @"\CFGCLISRV.XML"))
                            {
                                try
                                {
                                    // Only the first cfgclisrv entry under VFPData is used, and
                                    // its ip child supplies the server name.
                                    XmlDocument xmlConfiguracion = await ComprobacionEstado.ParsearArchivoInfo(pathServidor + @"\CFGCLISRV.XML");
                                    XmlNodeList lstConexiones = xmlConfiguracion.SelectNodes("VFPData/cfgclisrv");
                                    if (lstConexiones != null && lstConexiones.Count > 0)
                                    {
                                        // If that entry has no ip child, nodoConexion is null, and
                                        // reading InnerText below throws into the catch that
                                        // reports the file as unprocessable.
                                        XmlNode nodoConexion = lstConexiones[0].SelectSingleNode("ip");


                                        // Activa and Seleccionada are both set, which together
                                        // enable the Preconfigure action during install.
                                        resultadoComprobacion.InstalacionSage50.Activa = true;
                                        resultadoComprobacion.InstalacionSage50.RutaInstalacion = pathServidor;
                                        resultadoComprobacion.InstalacionSage50.RutaCliente = dialogoCarpeta.SelectedPath;
                                        resultadoComprobacion.InstalacionSage50.Servidor = nodoConexion.InnerText;
                                        resultadoComprobacion.InstalacionSage50.Seleccionada = true;

                                        //Ajustamos ruta de instalación si hay Sage50
                                        resultadoComprobacion.RutaInstalacion = await resultadoComprobacion.ObtenerRuta(pathServidor);

                                        // Cleared only after every field is filled, so a
                                        // half-finished detection still carries a message and
                                        // triggers the warning.
                                        resultadoComprobacion.InstalacionSage50.Mensaje = "";
                                    }
                                    else
                                        resultadoComprobacion.InstalacionSage50.Mensaje = "No se encuentran conexiones en el archivo de configuración del servidor";

                                }
                                catch (Exception ex)
                                {
                                    // Wraps any parsing or lookup failure with context about which
                                    // file failed.
                                    resultadoComprobacion.InstalacionSage50.Mensaje = "No se puede procesar el archivo de configuración del servidor: " + ex.Message;
                                }
                            }
                            else
                                resultadoComprobacion.InstalacionSage50.Mensaje = "No se encuentra el fichero de configuración en el servidor";
                        }
                        else
                            resultadoComprobacion.InstalacionSage50.Mensaje = "No se encuentra el ajuste [SERVIDOR] en el fichero de configuración";
                    }
                    else
                        resultadoComprobacion.InstalacionSage50.Mensaje = "No se encuentra el fichero de configuración";
                }
                catch(Exception ex)
                {
                    // Catches failures such as unreadable CONFIG.INI or the out-of-range header
                    // case, showing the raw exception message.
                    resultadoComprobacion.InstalacionSage50.Mensaje = ex.Message;
                }

                if (resultadoComprobacion.InstalacionSage50.Mensaje != "")
                    MessageBox.Show(resultadoComprobacion.InstalacionSage50.Mensaje, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Quotes one value so a child process splits it back as a single argument under the
        /// Windows command-line rules. A null value becomes an empty quoted argument, "".
        /// </summary>
        private static string EntrecomillarArgumento(string valor)
        {
            if (valor == null)
                valor = "";
            // Backslashes directly before a quote are doubled and the quote itself escaped. For
            // example, a\"b becomes a\\\"b, which the child reads back as a\"b.
            string escapado = Regex.Replace(valor, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the closing quote follows them. For
            // example, C:\dir\ becomes "C:\dir\\" rather than ending in an escaped quote.
            escapado = Regex.Replace(escapado, @"(\\+)$", @"$1$1");
            return "\"" + escapado + "\"";
        }

        /// <summary>
        /// Runs the whole install and always ends by shutting the application down, whether it
        /// succeeds or fails. Errors thrown anywhere in the main try are shown once in the catch,
        /// and the temporary folder is removed afterwards.
        /// </summary>
        private async void BtnInstalar_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult resultadoPregunta = MessageBox.Show("¿Proceder con la instalación?", "Instalar aplicación", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultadoPregunta == MessageBoxResult.No)
                return;

            if(!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID))
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID);

            }
            // The chosen destination is saved before anything is downloaded, so the file exists
            // even if the install later fails, and the next start will treat the run as an update.
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID + @"\Config.cfg", resultadoComprobacion.RutaInstalacion);

            // FormularioActivo is turned off for the duration of the install and turned back on
            // just before shutdown.
            resultadoComprobacion.FormularioActivo = false;

            // A new GUID per run keeps concurrent or leftover downloads from colliding inside the
            // temp directory.
            string carpetaTemporal = Path.GetTempPath() + Guid.NewGuid().ToString();

            string carpetaDestino = resultadoComprobacion.RutaInstalacion;

            // Built with the temporary folder as source and the destination as target, so
            // CopiarArchivo below needs only a file name.
            GestorCopiaArchivos gestorArchivos = new GestorCopiaArchivos(carpetaTemporal, carpetaDestino);

            try
            {
                //Descargamos Archivos
                LblProgreso.Text = "Descargando versión...";
                Directory.CreateDirectory(carpetaTemporal);

                // Progress<T> captures the UI synchronization context when it is created, so
                // ProgressChanged runs on the UI thread and can set BarraProgreso directly.
                Progress<int> opcionProgreso = new Progress<int>();
                opcionProgreso.ProgressChanged += (sender2, e2) =>
                {
                    BarraProgreso.Value = e2;
                };

                // The whole package arrives as a byte array in memory; is_success decides whether
                // it is written out or its message is thrown.
                ResultadoConsulta<byte[]> resultadoDescarga = await resultadoComprobacion.InfoVersion.DescargarActualizacion(opcionProgreso);

                if (resultadoDescarga.is_success)
                {

                    // File writing and extraction run on pool threads so the window keeps
                    // repainting; the label updates happen between the awaits, on the UI thread.
                    await Task.Run(() => {
                        File.WriteAllBytes(carpetaTemporal + @"\" + resultadoComprobacion.InfoVersion.file_name, resultadoDescarga.data);
                    });

                    LblProgreso.Text = "Descomprimiendo archivos...";
                    await Task.Run(() => {
                        Zip.ExtractZipContent(carpetaTemporal + @"\" + resultadoComprobacion.InfoVersion.file_name, "", carpetaTemporal);
                    });

                    // The package must contain appinfo.xml at its root after extraction, or the
                    // install stops with an error.
                    if(File.Exists(carpetaTemporal + @"\appinfo.xml"))
                    {
                        XmlDocument xmlInfo = new XmlDocument();
                        xmlInfo.Load(carpetaTemporal + @"\appinfo.xml");

                        // Each child of App/Install is one action, chosen by its Do attribute and
                        // run in document order, so the order in the file decides, for example,
                        // that services stop before files are copied.
                        XmlNode nodoInstalar = xmlInfo.SelectSingleNode("App/Install");
                        if(nodoInstalar != null)
                        {
                            //Creamos carpeta destino si no existe
                            if (!Directory.Exists(carpetaDestino))
                                Directory.CreateDirectory(carpetaDestino);

                            // Records only services this run actually stopped, so StartService and
                            // the failure path restart those and no others.
                            List<string> listaServiciosDetenidos = new List<string>();

                            BarraProgreso.Value = 0;
                            // One bar step per action. For example, five actions take the bar from
                            // 0 to 5, including actions skipped by continue, since the increment
                            // comes first.
                            BarraProgreso.Maximum = nodoInstalar.ChildNodes.Count;

                            //Ejecutamos acciones
                            foreach (XmlElement accion in nodoInstalar.ChildNodes)
                            {
                                BarraProgreso.Value += 1;
                                // An unknown Do value matches no case and is skipped silently.
                                switch (accion.GetAttribute("Do"))
                                {
                                    case "StopService":
                                        // A service that is not installed is skipped, so a first
                                        // install can list StopService without failing.
                                        if (!ServiceManager.ServicioInstalado(accion.GetAttribute("AdditionalInfo")))
                                            continue;

                                        LblProgreso.Text = "Deteniendo servicio " + accion.GetAttribute("AdditionalInfo");
                                        //Detenemos servicio de la aplicación si está instalado
                                        string resultadoDetener = await ServiceManager.DetenerServicio(accion.GetAttribute("AdditionalInfo"));

                                        // An empty string from DetenerServicio is the success
                                        // marker; a stop that fails is neither reported nor
                                        // restarted later.
                                        if (resultadoDetener == "")
                                            listaServiciosDetenidos.Add(accion.GetAttribute("AdditionalInfo"));

                                        break;
                                    case "Copy":

                                        {
                                            LblProgreso.Text = "Copiando archivos " + accion.GetAttribute("Name");
                                            DirectoryInfo infoArchivos = new DirectoryInfo(carpetaTemporal);
                                            // The Name attribute is used as a search pattern over
                                            // the top level of the temporary folder, so a wildcard
                                            // such as *.dll copies every match, and a pattern
                                            // matching nothing copies nothing.
                                            FileInfo[] archivos = infoArchivos.GetFiles(accion.GetAttribute("Name"));

                                            for (int i = 0; i < archivos.Length; i++)
                                            {
                                                FileInfo archivo = archivos[i];
                                                LblProgreso.Text = "Copiando archivo " + archivo.Name;
                                                // The first failed copy triggers RestaurarArchivos,
                                                // restarts the stopped services, and throws to abort
                                                // every remaining action.
                                                bool resultadoCopia = await gestorArchivos.CopiarArchivo(archivo.Name);
                                                if (!resultadoCopia)
                                                {
                                                    LblProgreso.Text = "Restaurando versiones anteriores";
                                                    //Ha habido error, recuperamos las versiones anteriores
                                                    List<string> listaErrores = await gestorArchivos.RestaurarArchivos();
                                                    if (listaErrores.Count > 0)
                                                    {
                                                        string mensajeError = "";
                                                        foreach (string error in listaErrores)
                                                            mensajeError += error + "\n";
                                                        MessageBox.Show(mensajeError, "Error en la restauración de archivos", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    }

                                                    //Volvemos a iniciar los servicios que habíamos detenido
                                                    foreach (string servicio in listaServiciosDetenidos)
                                                        await ServiceManager.IniciarServicio(servicio);

                                                    // The message is shown by the outer catch; the
                                                    // destination is not deleted, and Config.cfg
                                                    // remains.
                                                    throw new Exception("Proceso cancelado");
                                                }
                                            }
                                        }
                                        break;
                                    case "InstallService":
                                        // Skipped when the user has not chosen to install
                                        // services, or when the service already exists, which
                                        // keeps reinstalls and updates from registering it twice.
                                        if (!resultadoComprobacion.InstalarServicios || ServiceManager.ServicioInstalado(accion.GetAttribute("AdditionalInfo")))
                                            continue;

                                        LblProgreso.Text = "Instalando servicio " + accion.GetAttribute("AdditionalInfo");
                                        string plataformaServicio = accion.GetAttribute("Platform");
                                        // The executable is taken from the destination, so a Copy
                                        // action for it must come earlier in the list. The second
                                        // argument is true for any Platform other than x86,
                                        // including a missing one. The third argument is false
                                        // here; the uninstall path passes true for RemoveService.
                                        string resultadoInstalacion = await ServiceManager.InstalarServicio(carpetaDestino + @"\" + accion.GetAttribute("Name"), plataformaServicio != "x86", false);
                                        if (resultadoInstalacion != "")
                                            MessageBox.Show(resultadoInstalacion, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        break;
                                    // A service stopped by this run is restarted only when a
                                    // StartService action names it; otherwise it stays stopped.
                                    case "StartService":
                                        //Sólo iniciamos los servicios que han sido detenidos
                                        if (!listaServiciosDetenidos.Contains(accion.GetAttribute("AdditionalInfo")))
                                            continue;

                                        LblProgreso.Text = "Iniciando servicio " + accion.GetAttribute("AdditionalInfo");
                                        //Iniciamos servicio de la aplicación
                                        string resultadoInicio = await ServiceManager.IniciarServicio(accion.GetAttribute("AdditionalInfo"));
                                        if (resultadoInicio != "")
                                            MessageBox.Show(resultadoInicio, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        break;
                                    // A Location other than StartMenu or Desktop creates no
                                    // shortcut. If creating at the chosen location throws, the
                                    // shortcut is retried in the common Start Menu, and a second
                                    // failure becomes a warning without stopping the install.
                                    case "CreateShortcut":
                                        LblProgreso.Text = "Creando acceso directo " + accion.GetAttribute("Name");
                                        try
                                        {
                                            Shortcut accesoDirecto = new Shortcut();

                                            try
                                            {
                                                switch(accion.GetAttribute("Location"))
                                                {
                                                    case "StartMenu":
                                                        accesoDirecto.CreateShortcutToFile(carpetaDestino + @"\" + accion.GetAttribute("Name"), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk", null, null, null, carpetaDestino);
                                                        break;
                                                    case "Desktop":
                                                        accesoDirecto.CreateShortcutToFile(carpetaDestino + @"\" + accion.GetAttribute("Name"), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk", null, null, null, carpetaDestino);
                                                        break;
                                                }
                                            }
                                            catch
                                            {
                                                accesoDirecto.CreateShortcutToFile(carpetaDestino + @"\" + accion.GetAttribute("Name"), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk", null, null, null, carpetaDestino);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.Message, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        }
                                        break;
                                    // Runs a program from the destination with an argument
                                    // template from AdditionalInfo. It is skipped unless the
                                    // Preconfigurar option is set and at least one detection is
                                    // both Activa and Seleccionada.
                                    case "Preconfigure":
                                        //Sólo realizaremos preconfiguración si está activo el check correspondiente
                                        if (!resultadoComprobacion.Preconfigurar)
                                            continue;

                                        LblProgreso.Text = "Realizando preconfiguración";
                                        //Sólo realizará preconfiguración si está activa la detección de programa
                                        if (resultadoComprobacion.InstalacionSage200.Activa && resultadoComprobacion.InstalacionSage200.Seleccionada || resultadoComprobacion.InstalacionSage50.Activa && resultadoComprobacion.InstalacionSage50.Seleccionada)
                                        {
                                            //Realizamos preconfiguración
                                            try
                                            {
                                                // The using block disposes the process only after
                                                // the awaited read and wait have finished.
                                                using (Process proceso = new Process())
                                                {
                                                    proceso.StartInfo.RedirectStandardOutput = true;
                                                    proceso.StartInfo.UseShellExecute = false;
                                                    proceso.StartInfo.CreateNoWindow = true;
                                                    proceso.StartInfo.FileName = carpetaDestino + @"\" + accion.GetAttribute("Name");
                                                    // AdditionalInfo is a template whose [PLATFORM],
                                                    // [SERVER], [DATABASE], [ERPDATABASE] and [PATH]
                                                    // tokens are replaced with quoted values; each token
                                                    // absent from the template is left alone.
                                                    string argumentos = accion.GetAttribute("AdditionalInfo");
                                                    // This branch supplies the database name and an
                                                    // empty path, while the branch below supplies an
                                                    // empty ERP database and the client path.
                                                    if (resultadoComprobacion.InstalacionSage200.Seleccionada)
                                                        argumentos = argumentos.Replace("[PLATFORM]", "\"S200\"").Replace("[SERVER]", EntrecomillarArgumento(resultadoComprobacion.InstalacionSage200.Servidor)).Replace("[DATABASE]", EntrecomillarArgumento(TxtNombreBD.Text)).Replace("[ERPDATABASE]", EntrecomillarArgumento(resultadoComprobacion.InstalacionSage200.BaseDatos)).Replace("[PATH]", "\"\"");

                                                    // When both detections are Seleccionada, the branch
                                                    // above has already replaced every token, so this
                                                    // one changes nothing.
                                                    if (resultadoComprobacion.InstalacionSage50.Seleccionada)
                                                    {
                                                        argumentos = argumentos.Replace("[PLATFORM]", "\"S50\"").Replace("[SERVER]", EntrecomillarArgumento(resultadoComprobacion.InstalacionSage50.Servidor)).Replace("[DATABASE]", EntrecomillarArgumento(TxtNombreBD.Text)).Replace("[ERPDATABASE]", "\"\"").Replace("[PATH]", EntrecomillarArgumento(resultadoComprobacion.InstalacionSage50.RutaCliente));
                                                    }
                                                    proceso.StartInfo.Arguments = argumentos;
                                                    proceso.EnableRaisingEvents = true;
                                                    proceso.Start();
                                                    // A non-zero exit code is not checked; only an
                                                    // exception from starting or waiting reaches the
                                                    // warning below.
                                                    await Task.Run(()=> {
                                                        // Se lee la salida para que el proceso no se bloquee con el búfer lleno
                                                        proceso.StandardOutput.ReadToEnd();
                                                        proceso.WaitForExit();
                                                    });
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                MessageBox.Show(ex.Message, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }
                                        }
                                        break;
                                }
                            }

                            //Copiamos instalador
                            FileInfo archivoInstalador = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            // The running installer is copied into the destination under a fixed
                            // name, and that copy is what the registered uninstall entry launches.
                            await Task.Run(() => {
                                archivoInstalador.CopyTo(carpetaDestino + @"\AppInstaller.exe", true);
                            });

                            //Copiamos archivo info
                            FileInfo archivoInfo = new FileInfo(carpetaTemporal + @"\appinfo.xml");
                            // This appinfo.xml copy is what BtnDesinstalar later reads its
                            // App/Uninstall actions from.
                            await Task.Run(() => {
                                archivoInfo.CopyTo(carpetaDestino + @"\appinfo.xml", true);
                            });

                            //Creamos desinstalador en registro
                            string resultadoCrearDesinstalador = Registro.CreateUninstaller(Properties.Resources.AppName, resultadoComprobacion.InfoVersion.version_code, resultadoComprobacion.InfoVersion.app_id, carpetaDestino + @"\AppInstaller.exe");
                            // Like the service helpers, CreateUninstaller returns an empty string
                            // on success and error text otherwise; a failure only warns.
                            if(resultadoCrearDesinstalador != "")
                                MessageBox.Show(resultadoCrearDesinstalador, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);

                            MessageBox.Show("Instalación completada", "Información", MessageBoxButton.OK, MessageBoxImage.Information);

                        }
                        else
                            throw new Exception("No se encuentra la información de acciones a realizar");
                    }
                    else
                        throw new Exception("No se encuentra el archivo de información de instalación");

                }
                else
                    throw new Exception(resultadoDescarga.message);
            }
            catch(Exception ex)
            {
                // Every failure thrown in the try above, including the download message and the
                // cancelled copy, surfaces here as a single error dialog.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Cleanup runs after both success and failure; if the folder cannot be deleted, for
            // example because a file is still locked, the leftover folder is ignored.
            try
            {
                if (Directory.Exists(carpetaTemporal))
                    Directory.Delete(carpetaTemporal, true);
            }
            catch
            {

            }

            resultadoComprobacion.FormularioActivo = true;
            // The window never returns to an idle state after an install attempt; the application
            // always exits.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reverses an install using the actions under App/Uninstall in the appinfo.xml the install
        /// copied into RutaInstalacion. Individual step failures are mostly swallowed so the
        /// remaining steps still run, and the application always shuts down at the end.
        /// </summary>
        private async void BtnDesinstalar_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult resultadoPregunta = MessageBox.Show("¿Proceder con la desinstalación?", "Desinstalar aplicación", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resultadoPregunta == MessageBoxResult.No)
                return;

            resultadoComprobacion.FormularioActivo = false;

            try
            {
                // During an uninstall run, RutaInstalacion normally comes from Config.cfg, which
                // ComprobarVersion read on load.
                string carpetaDesinstalacion = resultadoComprobacion.RutaInstalacion;

                if (File.Exists(carpetaDesinstalacion + @"\appinfo.xml"))
                {
                    XmlDocument xmlInfo = new XmlDocument();
                    xmlInfo.Load(carpetaDesinstalacion + @"\appinfo.xml");

                    // If App/Uninstall is missing, the try block ends without any message and the
                    // window still shuts down.
                    XmlNode nodoDesinstalar = xmlInfo.SelectSingleNode("App/Uninstall");
                    if (nodoDesinstalar != null)
                    {

                        BarraProgreso.Value = 0;
                        // One bar step per action, incremented before each action even when it is
                        // skipped.
                        BarraProgreso.Maximum = nodoDesinstalar.ChildNodes.Count;

                        //Ejecutamos acciones
                        foreach (XmlElement accion in nodoDesinstalar.ChildNodes)
                        {
                            BarraProgreso.Value += 1;
                            switch (accion.GetAttribute("Do"))
                            {
                                // Unlike install, the result of stopping is ignored; no list is
                                // kept because nothing is restarted.
                                case "StopService":
                                    if (!ServiceManager.ServicioInstalado(accion.GetAttribute("AdditionalInfo")))
                                        continue;

                                    LblProgreso.Text = "Deteniendo servicio " + accion.GetAttribute("AdditionalInfo");
                                    //Detenemos servicio de la aplicación si está instalado
                                    await ServiceManager.DetenerServicio(accion.GetAttribute("AdditionalInfo"));
                                break;
                                // RemoveService calls the same helper as install with true as the
                                // third argument. The executable path is resolved in the install
                                // folder, so a Remove action deleting that file must come later in
                                // the list.
                                case "RemoveService":
                                    if (!ServiceManager.ServicioInstalado(accion.GetAttribute("AdditionalInfo")))
                                        continue;

                                    LblProgreso.Text = "Desinstalando servicio " + accion.GetAttribute("AdditionalInfo");
                                    string plataformaServicio = accion.GetAttribute("Platform");
                                    await ServiceManager.InstalarServicio(carpetaDesinstalacion + @"\" + accion.GetAttribute("Name"), plataformaServicio != "x86", true);

                                break;
                                // Deletion failures at the chosen location fall back to the common
                                // Start Menu, and a second failure is swallowed. An unknown
                                // Location deletes nothing.
                                case "RemoveShortcut":
                                    LblProgreso.Text = "Eliminando acceso directo " + accion.GetAttribute("Name");
                                    try
                                    {
                                        try
                                        {
                                            switch (accion.GetAttribute("Location"))
                                            {
                                                case "StartMenu":
                                                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk");
                                                    break;
                                                case "Desktop":
                                                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk");
                                                    break;
                                            }
                                        }
                                        catch
                                        {
                                            File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\" + accion.GetAttribute("AdditionalInfo") + ".lnk");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                // The Name attribute is a search pattern over the install folder's
                                // top level only, so subfolders are left in place.
                                case "Remove":

                                    {
                                        LblProgreso.Text = "Eliminando archivos " + accion.GetAttribute("Name");
                                        DirectoryInfo infoArchivos = new DirectoryInfo(carpetaDesinstalacion);
                                        FileInfo[] archivos = infoArchivos.GetFiles(accion.GetAttribute("Name"));
                                        for (int i = 0; i < archivos.Length; i++)
                                        {
                                            FileInfo archivo = archivos[i];
                                            LblProgreso.Text = "Eliminando archivo " + archivo.Name;
                                            // Each delete runs on a pool thread and its failure is
                                            // ignored, so a locked file stays behind without
                                            // stopping the uninstall.
                                            await Task.Run(() => {
                                                try
                                                {
                                                    archivo.Delete();
                                                }
                                                catch
                                                {

                                                }
                                            });
                                        }
                                    }
                                    break;
                            }
                        }

                        // Removed after the actions, because RemoveService and Remove may still
                        // need the install folder while they run.
                        await Task.Run(() => {
                            try
                            {
                                File.Delete(carpetaDesinstalacion + @"\appinfo.xml");
                            }
                            catch
                            {

                            }
                        });

                        // The folder is removed only when nothing is left in it, since the delete
                        // is non-recursive; leftover files keep it in place.
                        if (!Directory.EnumerateFileSystemEntries(carpetaDesinstalacion).Any())
                            try
                            {
                                Directory.Delete(carpetaDesinstalacion);
                            }
                            catch
                            {

                            }

                        //Sólo se borra la ruta guardada una vez desinstalada la aplicación
                        if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID))
                            Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Properties.Resources.AppID, true);

                        // Uses app_id, the same key passed when creating the uninstall entry; an
                        // empty return is success, and any text only warns.
                        string resultadoBorrarDesinstalador = Registro.RemoveUninstaller(resultadoComprobacion.InfoVersion.app_id);
                        if (resultadoBorrarDesinstalador != "")
                            MessageBox.Show(resultadoBorrarDesinstalador, "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                            
                        // This message appears even when individual steps above failed silently.
                        MessageBox.Show("Desinstalación completada", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                    throw new Exception("No se encuentra el archivo de información de instalación");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            resultadoComprobacion.FormularioActivo = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Not wired in the constructor, so it runs only if the XAML attaches it.
        /// </summary>
        private void TxtMailInstalaciones_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // For example, a TxtMailInstalaciones.Text of "soporte" gives "mailto:soporte"; the
            // text is inserted as-is, without URI escaping.
            string address = string.Format("mailto:{0}", TxtMailInstalaciones.Text);

            try
            {
                // The mailto URI goes to Process.Start, which relies on the system's registered
                // mail handler to open it.
                System.Diagnostics.Process.Start(address);
            }
            catch
            {
                // ignored error, if you have nothing setup to handle mailto
            }
        }
    }
}
