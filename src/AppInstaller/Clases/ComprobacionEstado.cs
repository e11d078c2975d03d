/*
 * Builds and holds the installer's view-model state: a static entry point reads the command line,
 * an optional info XML, a remote version query and the Sage 200 config file, then returns a
 * filled-in instance or one whose InfoError carries the failure. The instance listens to its two
 * InstalacionERP objects, and when one becomes selected and active it resolves a folder from that
 * ERP's path and assigns RutaInstalacion. Every RutaInstalacion assignment re-runs the
 * preconfiguration and network-drive checks, which switch the preconfigure and service options.
 * Derived flags such as PuedeAceptarLicencia and PuedeInstalar are computed on each read and
 * re-announced through PropertyChanged when an input they read changes.
 */
using AppVersions.Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Version = AppVersions.Library.Version;

namespace AppInstaller.Clases
{
    public class ComprobacionEstado : INotifyPropertyChanged
    {
        private string rutaInstalacion = "";
        private bool licenciaAceptada = false;
        /// <summary>
        /// Preconfiguration starts checked, matching PreconfigurarActivado, until
        /// ComprobarArchivoConfig finds an existing Config.cfg.
        /// </summary>
        private bool preconfigurar = true;
        private bool formularioActivo = true;
        private bool procesando = false;
        private bool esActualizacion = false;

        public event PropertyChangedEventHandler PropertyChanged;
        public bool Procesando
        {
            get
            {
                return procesando;
            }
            set
            {
                procesando = value;
                // PuedeAceptarLicencia and PuedeInstalar are announced too, because PuedeInstalar
                // returns false while processing is set and bindings would otherwise keep a stale
                // value.
                ActualizarCampo("Procesando");
                ActualizarCampo("PuedeAceptarLicencia");
                ActualizarCampo("PuedeInstalar");
            }
        }
        public bool FormularioActivo
        {
            get
            {
                return formularioActivo;
            }
            set
            {
                formularioActivo = value;
                ActualizarCampo("FormularioActivo");
            }
        }
        /// <summary>
        /// Instalacion is the enum's default value, so a run with no command-line action stays an
        /// install.
        /// </summary>
        public enum TipoDeInstalacion { Instalacion, Actualizacion, Desinstalacion }
        public TipoDeInstalacion TipoInstalacion { get; set; }
        public string InfoError { get; set; } = "";
        /// <summary>
        /// Filled first from the info file's App attributes, then replaced by the remote query
        /// result unless uninstalling.
        /// </summary>
        public Version InfoVersion { get; set; }
        public string RutaInstalacion
        {
            get
            {
                return rutaInstalacion;
            }
            set
            {
                // The field must be set before the checks, because ComprobarArchivoConfig and
                // ComprobarRutaDeRed read rutaInstalacion rather than the incoming value.
                rutaInstalacion = value;
                ActualizarCampo("RutaInstalacion");
                ComprobarArchivoConfig();
                ComprobarRutaDeRed();
            }
        }
        public InstalacionERP InstalacionSage200 { get; set; } = new InstalacionERP();
        /// <summary>
        /// Sage 50 starts with a message, so TieneIncidencia is true and it cannot enable the
        /// license or the install until that message is cleared to an empty string.
        /// </summary>
        public InstalacionERP InstalacionSage50 { get; set; } = new InstalacionERP() { Mensaje = "No se ha especificado la carpeta de instalación de Sage 50" };
        public bool LicenciaAceptada
        {
            get
            {
                return licenciaAceptada;
            }
            set
            {
                licenciaAceptada = value;
                ActualizarCampo("LicenciaAceptada");
                ActualizarCampo("PuedeInstalar");
            }
        }
        /// <summary>
        /// ComprobarRutaDeRed sets this and InstalarServicios together: enabled and checked for
        /// local drives, disabled and unchecked for network paths.
        /// </summary>
        public bool InstalarServiciosActivado { get; set; }
        public bool InstalarServicios { get; set; }
        /// <summary>
        /// A plain auto property, so ComprobarArchivoConfig raises its change notice by hand.
        /// </summary>
        public bool PreconfigurarActivado { get; set; } = true;
        public bool Preconfigurar
        {
            get
            {
                return preconfigurar;
            }
            set
            {
                preconfigurar = value;
                ActualizarCampo("Preconfigurar");
                ActualizarCampo("PuedeInstalar");
            }
        }
        public bool EsActualizacion
        {
            get
            {
                return esActualizacion;
            }
            set
            {
                esActualizacion = value;
                // Only PuedeAceptarLicencia is re-announced; PuedeInstalar reads it through its
                // non-preconfigure branch but gets no notice here.
                ActualizarCampo("PuedeAceptarLicencia");
            }
        }
        public bool PuedeAceptarLicencia
        {
            get
            {
                // Updates skip the ERP checks. Otherwise one ERP that is active with an empty
                // Mensaje is enough; being selected is not required here.
                if (esActualizacion)
                {
                    return true;
                }
                return (InstalacionSage200.Activa && !InstalacionSage200.TieneIncidencia) || (InstalacionSage50.Activa && !InstalacionSage50.TieneIncidencia);
            }
        }
        public bool PuedeInstalar
        {
            get
            {
                // Example: not processing, license accepted, Preconfigurar true, and Sage 200
                // selected and active with an empty Mensaje gives true; giving Sage 200 any
                // message sends the check on to Sage 50. With preconfiguration off, the rule
                // relaxes to PuedeAceptarLicencia, which ignores Seleccionada.
                if (!Procesando)
                {
                    if (LicenciaAceptada)
                    {
                        if (Preconfigurar)
                        {
                            if (InstalacionSage200.Seleccionada && InstalacionSage200.Activa && !InstalacionSage200.TieneIncidencia)
                            {
                                return true;
                            }
                            else if (InstalacionSage50.Seleccionada && InstalacionSage50.Activa && !InstalacionSage50.TieneIncidencia)
                            {
                                return true;
                            }
                            return false;
                        }
                        else
                        {
                            return PuedeAceptarLicencia;
                        }
                    }
                    return false;
                }
                return false;
            }
        }
        /// <summary>
        /// Verdadero cuando el proceso no se ejecuta como administrador, para avisar en pantalla.
        /// </summary>
        public bool MostrarSolicitarAdmin
        {
            get
            {
                return !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        public bool EsInstalacion
        {
            get
            {
                return TipoInstalacion == TipoDeInstalacion.Instalacion;
            }
        }
        public ComprobacionEstado()
        {
            // Property initializers have already built both objects by this point; an object
            // assigned to either property later gets no handler.
            InstalacionSage200.PropertyChanged += Instalacion_PropertyChanged;
            InstalacionSage50.PropertyChanged += Instalacion_PropertyChanged;
        }
        /// <summary>
        /// Fires for every property the ERP object announces, including both notices raised by a
        /// single Mensaje change, so a selected and active ERP re-resolves its path on each one.
        /// </summary>
        private async void Instalacion_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InstalacionERP instalacion = sender as InstalacionERP;
            if (instalacion != null)
            {
                if (instalacion.Seleccionada && instalacion.Activa)
                {
                    // The form stays locked during the await; the RutaInstalacion assignment runs
                    // the config and network checks before it is unlocked.
                    Procesando = true;
                    FormularioActivo = false;
                    RutaInstalacion = await ObtenerRuta(instalacion.RutaInstalacion);
                    Procesando = false;
                    FormularioActivo = true;
                }
                else
                {
                    // Deselecting or deactivating only re-announces the derived flags and leaves
                    // RutaInstalacion as it was.
                    ActualizarCampo("PuedeAceptarLicencia");
                    ActualizarCampo("PuedeInstalar");
                }
            }
        }

        /// <summary>
        /// Argument layout: [1] action, [2] path of the info XML, optional [3] MOVEINSTALLER. With
        /// one entry or none, nothing is parsed and the run is a fresh install. Any exception below
        /// is caught at the end and its message stored in InfoError, keeping whatever was set
        /// before the failure.
        /// </summary>
        public static async Task<ComprobacionEstado> RealizarComprobaciones(string[] LineaComandos)
        {
            ComprobacionEstado estado = new ComprobacionEstado();

            try
            {
                XmlNode elementoArchivoInfo;
                if (LineaComandos.Length > 1)
                {
                    string Accion = LineaComandos[1];
                    string RutaArchivoInfo = LineaComandos[2];
                    if (LineaComandos.Length == 4 && LineaComandos[3] == "MOVEINSTALLER")
                    {
                        try
                        {
                            // GetTempPath ends with a separator, so the GUID becomes a new folder
                            // directly under the temp directory.
                            string carpetaTemporal = Path.GetTempPath() + Guid.NewGuid().ToString();
                            Directory.CreateDirectory(carpetaTemporal);
                            var archivoInstalador = new FileInfo(Assembly.GetExecutingAssembly().Location);
                            // The copy runs on the thread pool; a failure lands in the inner
                            // catch.
                            await Task.Run(() => { return archivoInstalador.CopyTo(carpetaTemporal + "\\" + archivoInstalador.Name); });

                            // The copy is launched with the same action and the quoted info path
                            // but without MOVEINSTALLER, so it takes the parse branch instead of
                            // copying again.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = carpetaTemporal + "\\" + archivoInstalador.Name,
                                Arguments = Accion + " \"" + RutaArchivoInfo + "\""
                            })?.Dispose();
                            // This is the only exit that returns no state object.
                            return null;
                        }
                        catch (Exception e) { estado.InfoError = "Error al copiar el instalador a la carpeta temporal: " + e.Message; }
                        // After a copy or launch failure the state is returned at once, without
                        // the version or ERP checks.
                        return estado;
                    }
                    else
                    {
                        // A missing App node or attribute makes these reads throw, as does a
                        // non-numeric VersionCode in int.Parse; each case ends in InfoError.
                        elementoArchivoInfo = (await ParsearArchivoInfo(RutaArchivoInfo)).SelectSingleNode("App");
                        estado.InfoVersion = new Version
                        {
                            app_id = elementoArchivoInfo.Attributes["Id"].Value,
                        };
                        estado.InfoVersion.version_code = elementoArchivoInfo.Attributes["VersionName"].Value;
                        estado.InfoVersion.version_number = int.Parse(elementoArchivoInfo.Attributes["VersionCode"].Value);

                        // Only UPDATE and REMOVE are accepted here; an install never comes through
                        // this path.
                        switch (Accion)
                        {
                            case "UPDATE":
                                estado.TipoInstalacion = TipoDeInstalacion.Actualizacion;
                                break;

                            case "REMOVE":
                                estado.TipoInstalacion = TipoDeInstalacion.Desinstalacion;
                                break;

                            default:
                                throw new Exception("Argumentos de instalación inválidos");
                        }

                        // TipoInstalacion is already set, so the setter's ComprobarArchivoConfig
                        // sees an update or removal and changes nothing; only the network check
                        // acts.
                        estado.RutaInstalacion = Path.GetDirectoryName(RutaArchivoInfo);
                    }
                }

                if (estado.TipoInstalacion != TipoDeInstalacion.Desinstalacion)
                {
                    // A remote query keyed by the resource AppID; its data replaces the
                    // InfoVersion built from the info file.
                    Version.ResultadoConsulta<Version> resultadoConsulta = await Version.ObtenerVersion(Properties.Resources.AppID,"");
                    if (resultadoConsulta.is_success)
                    {
                        estado.InfoVersion = resultadoConsulta.data;
                    }
                    else
                    {
                        throw new Exception(resultadoConsulta.message);
                    }

                    if (estado.TipoInstalacion == TipoDeInstalacion.Instalacion)
                    { 
                        // Sage 200 is detected only for fresh installs, from SageSpainERP.config
                        // in the Sage folder under the common application data folder.
                        if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Sage\\SageSpainERP.config"))
                        {
                            try
                            {
                                XmlDocument xDocument = new XmlDocument();
                                xDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Sage\\SageSpainERP.config");

                                var RutaInstalacion = xDocument.SelectSingleNode("SageRegistry/Global/Paths/PathServer");
                                var RutaCliente = xDocument.SelectSingleNode("SageRegistry/Global/Paths/PathPrograms");
                                var Servidor = xDocument.SelectSingleNode("SageRegistry/Global/Connection/DataSource");
                                var BaseDatos = xDocument.SelectSingleNode("SageRegistry/Global/Connection/Catalog");

                                // Seleccionada raises a notice while Activa is still false, so the
                                // handler takes its notify-only branch; Activa and the paths raise
                                // none, so no path resolution starts here.
                                estado.InstalacionSage200.Seleccionada = true;
                                estado.InstalacionSage200.Activa = true;
                                estado.InstalacionSage200.RutaInstalacion = RutaInstalacion.InnerText;
                                estado.InstalacionSage200.RutaCliente = RutaCliente.InnerText;
                                estado.InstalacionSage200.Servidor = Servidor.InnerText;
                                estado.InstalacionSage200.BaseDatos = BaseDatos.InnerText;
                            }
                            catch (Exception e)
                            {
                                // A missing node throws on InnerText and lands here, and
                                // Seleccionada may already be true. Setting Mensaje makes
                                // TieneIncidencia true, which excludes this ERP from the derived
                                // flags.
                                estado.InstalacionSage200.Activa = false;
                                estado.InstalacionSage200.Mensaje = e.Message;
                            }
                        }
                        else
                        {
                            estado.InstalacionSage200.Activa = false;
                            estado.InstalacionSage200.Mensaje = "No se ha encontrado la instalación de Sage 200c";
                        }
                    }

                    // Updates never mark Sage 200 active, so they also take the Program Files
                    // branch and replace the info file's folder set above.
                    if (estado.InstalacionSage200.Activa && estado.InstalacionSage200.RutaInstalacion != "") {
                        estado.RutaInstalacion = estado.InstalacionSage200.RutaInstalacion;
                    }
                    else
                    {
                        estado.RutaInstalacion = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    }
                }
            }
            catch (Exception e)
            {
                estado.InfoError = e.Message;
            }

            return estado;
        }

        /// <summary>
        /// Loads on the thread pool; load errors surface when the returned task is awaited.
        /// </summary>
        public static async Task<XmlDocument> ParsearArchivoInfo(string RutaArchivo)
        {
            XmlDocument doc = new XmlDocument();
            await Task.Run(() => {
                doc.Load(RutaArchivo);
            });
            return doc;
        }
        private void ComprobarArchivoConfig()
        {
            // Only installs decide preconfiguration. Example: with the path C:\Sage, finding
            // C:\Sage\<AppID>\Config.cfg disables and clears the option; otherwise both are turned
            // on.
            if (TipoInstalacion == TipoDeInstalacion.Instalacion)
            {
                string RutaInstalacionConfig = rutaInstalacion + "\\" + Properties.Resources.AppID;
                if (Directory.Exists(RutaInstalacionConfig) && File.Exists(RutaInstalacionConfig + "\\Config.cfg"))
                {
                        PreconfigurarActivado = false;
                        Preconfigurar = false;
                }
                else
                {
                        PreconfigurarActivado = true;
                        Preconfigurar = true;
                }
                // PreconfigurarActivado has no notifying setter, hence the explicit notice;
                // Preconfigurar's setter has already raised its own.
                ActualizarCampo("PreconfigurarActivado");
                ActualizarCampo("Preconfigurar");
            }
        }

        private void ComprobarRutaDeRed()
        {
            bool esRutaDeRed = true;
            // Paths that begin with a slash or backslash, such as UNC shares, count as network
            // without a drive lookup. Otherwise the root drive's type decides, so a mapped network
            // letter yields Network.
            if (!rutaInstalacion.StartsWith("/") && !rutaInstalacion.StartsWith("\\"))
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(rutaInstalacion));
                esRutaDeRed = drive.DriveType == DriveType.Network;
            }

            // The option and its enabled state both follow this result: on for local drives, off
            // for network paths.
            if (esRutaDeRed)
            {
                InstalarServiciosActivado = false;
                InstalarServicios = false;
            }
            else
            {
                InstalarServiciosActivado = true;
                InstalarServicios = true;
            }

            // Both are plain auto properties, so they are announced here.
            ActualizarCampo("InstalarServiciosActivado");
            ActualizarCampo("InstalarServicios");
        }

        private void ActualizarCampo(string NombreCampo)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(NombreCampo));
        }

        /// <summary>
        /// For installs, the path goes through GetUNCPath and then GetLocalPath on the thread pool,
        /// and a null from GetLocalPath falls back to the original path. Either base gets
        /// Properties.Resources.DefaultFolder appended, as &lt;base&gt;\&lt;DefaultFolder&gt;.
        /// Updates and removals return the path untouched.
        /// </summary>
        public async Task<string> ObtenerRuta(string Ruta)
        {
            if (TipoInstalacion == TipoDeInstalacion.Instalacion)
            {
                var rutaRed = await Task.Run(() => { return ComprobacionRuta.GetUNCPath(Ruta); });
                var rutaDiscoLocal = await Task.Run(() => { return ComprobacionRuta.GetLocalPath(rutaRed); });
                if (rutaDiscoLocal == null)
                {
                    return Ruta + "\\" + Properties.Resources.DefaultFolder;
                }
                return rutaDiscoLocal + "\\" + Properties.Resources.DefaultFolder;
            }

            return Ruta;
        }
    }
}
