/*
 * Tests how ComprobacionEstado builds the installer state from command-line arguments, from the
 * ERP configuration file and from the version query. They also test how its flags gate accepting
 * the licence and installing. xUnit creates a new instance for each test method, so the
 * constructor runs Entorno.IniciarServidor before every test. Tests that need the configuration
 * file write it to the common application-data folder and delete it afterwards, so the other tests
 * find it absent.
 */
using AppInstaller.Clases;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace AppInstaller.Tests
{
    public class ComprobacionEstadoTests
    {
        /// <summary>
        /// CommonApplicationData is C:\ProgramData on a default Windows install, so this file is
        /// shared by the whole machine.
        /// </summary>
        private static readonly string ArchivoSage200 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sage", "SageSpainERP.config");

        public ComprobacionEstadoTests()
        {
            Entorno.IniciarServidor();
        }

        /// <summary>
        /// The test checks the attribute mapping: Id becomes app_id, VersionName "1.2.0" becomes
        /// version_code, and VersionCode 12 becomes version_number.
        /// </summary>
        private static string CrearArchivoInfo()
        {
            string archivo = Path.Combine(Entorno.CarpetaTemporal(), "appinfo.xml");
            File.WriteAllText(archivo, "<App Id=\"MELRETIX\" VersionName=\"1.2.0\" VersionCode=\"12\"><Install/><Uninstall/></App>");
            return archivo;
        }

        private static async Task<ComprobacionEstado> InstalarConSage200(string configuracion)
        {
            // The folder may not exist on a test machine, and WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(ArchivoSage200));
            File.WriteAllText(ArchivoSage200, configuracion);
            try
            {
                // Passing only the program name selects a fresh installation.
                return await ComprobacionEstado.RealizarComprobaciones(new[] { "AppInstaller.exe" });
            }
            finally
            {
                // Deleting in finally means a failed assertion cannot leave the file behind for
                // tests that expect it absent.
                File.Delete(ArchivoSage200);
            }
        }

        [Fact]
        public async Task DesinstalarTomaElEstadoDelArchivoInfo()
        {
            string archivoInfo = CrearArchivoInfo();

            // Index 0 is the program name, as in the argument array used by the uninstall command,
            // followed by the action and the info file path.
            ComprobacionEstado estado = await ComprobacionEstado.RealizarComprobaciones(new[] { "AppInstaller.exe", "REMOVE", archivoInfo });

            Assert.Equal("", estado.InfoError);
            Assert.Equal(ComprobacionEstado.TipoDeInstalacion.Desinstalacion, estado.TipoInstalacion);
            Assert.Equal("MELRETIX", estado.InfoVersion.app_id);
            Assert.Equal("1.2.0", estado.InfoVersion.version_code);
            Assert.Equal(12, estado.InfoVersion.version_number);
            // For uninstalling, the installation folder is the folder that holds appinfo.xml.
            Assert.Equal(Path.GetDirectoryName(archivoInfo), estado.RutaInstalacion);
        }

        /// <summary>
        /// The three cases are a valid file with an unknown action, UPDATE without a path, and
        /// UPDATE with a path to a file that does not exist.
        /// </summary>
        [Theory]
        [InlineData("INSTALL", true)]    // acción desconocida
        [InlineData("UPDATE", null)]     // acción sin ruta
        [InlineData("UPDATE", false)]    // archivo que no se puede leer
        public async Task ArgumentosInvalidosTerminanEnInfoError(string accion, bool? archivoValido)
        {
            string[] argumentos = archivoValido == null
                ? new[] { "AppInstaller.exe", accion }
                : new[] { "AppInstaller.exe", accion, archivoValido.Value ? CrearArchivoInfo() : Path.Combine(Entorno.CarpetaTemporal(), "noexiste.xml") };

            // Invalid arguments must be reported through InfoError and not as an exception.
            ComprobacionEstado estado = await ComprobacionEstado.RealizarComprobaciones(argumentos);

            Assert.NotEqual("", estado.InfoError);
        }

        [Fact]
        public async Task InstalacionDetectaSage200YConsultaLaUltimaVersion()
        {
            string rutaServidor = Entorno.CarpetaTemporal();

            // DataSource maps to Servidor and Catalog to BaseDatos. PathPrograms maps to
            // RutaCliente, and PathServer becomes the installation path.
            ComprobacionEstado estado = await InstalarConSage200("<SageRegistry><Global><Paths><PathServer>" + rutaServidor + "</PathServer><PathPrograms>" + rutaServidor + "/cliente</PathPrograms></Paths>"
                + "<Connection><DataSource>SERVIDORSQL</DataSource><Catalog>SAGE200</Catalog></Connection></Global></SageRegistry>");

            Assert.Equal("", estado.InfoError);
            Assert.Equal(ComprobacionEstado.TipoDeInstalacion.Instalacion, estado.TipoInstalacion);
            // This is the version number that the local server started in the constructor is
            // expected to return for the application.
            Assert.Equal(7, estado.InfoVersion.version_number);
            Assert.True(estado.InstalacionSage200.Activa);
            Assert.True(estado.InstalacionSage200.Seleccionada);
            Assert.Equal("SERVIDORSQL", estado.InstalacionSage200.Servidor);
            Assert.Equal("SAGE200", estado.InstalacionSage200.BaseDatos);
            Assert.Equal(rutaServidor + "/cliente", estado.InstalacionSage200.RutaCliente);
            Assert.Equal(rutaServidor, estado.RutaInstalacion);
        }

        [Fact]
        public async Task Sage200SinArchivoOSinNodoQuedaInactivoConMensaje()
        {
            // A configuration without a Connection node must leave the ERP entry inactive and flag
            // an incidence.
            ComprobacionEstado sinNodo = await InstalarConSage200("<SageRegistry><Global><Paths><PathServer>/srv</PathServer></Paths></Global></SageRegistry>");
            Assert.False(sinNodo.InstalacionSage200.Activa);
            Assert.True(sinNodo.InstalacionSage200.TieneIncidencia);

            // The finally block above has already deleted the file, so this call runs without it.
            ComprobacionEstado sinArchivo = await ComprobacionEstado.RealizarComprobaciones(new[] { "AppInstaller.exe" });
            Assert.False(sinArchivo.InstalacionSage200.Activa);
            Assert.Equal("No se ha encontrado la instalación de Sage 200c", sinArchivo.InstalacionSage200.Mensaje);
        }

        [Fact]
        public void LicenciaEInstalacionSoloConUnERPActivoSinIncidencia()
        {
            // An accepted licence alone is not enough while no ERP entry is usable.
            ComprobacionEstado estado = new ComprobacionEstado { LicenciaAceptada = true };
            // Sage 200 no está activo y Sage 50 tiene incidencia
            Assert.False(estado.PuedeAceptarLicencia);
            Assert.False(estado.PuedeInstalar);

            // Setting both Seleccionada and Activa is what unlocks the licence and the
            // installation here.
            estado.InstalacionSage200.Seleccionada = true;
            estado.InstalacionSage200.Activa = true;
            Assert.True(estado.PuedeAceptarLicencia);
            Assert.True(estado.PuedeInstalar);

            // Processing blocks installing, and so does withdrawing the licence; each flag is
            // checked with the other one cleared.
            estado.Procesando = true;
            Assert.False(estado.PuedeInstalar);
            estado.Procesando = false;
            estado.LicenciaAceptada = false;
            Assert.False(estado.PuedeInstalar);
        }

        [Fact]
        public void ActualizacionSinPreconfigurarSoloNecesitaLaLicencia()
        {
            // For an update the licence can be accepted without any ERP selected, but
            // Preconfigurar starts true.
            ComprobacionEstado estado = new ComprobacionEstado { EsActualizacion = true, LicenciaAceptada = true };
            Assert.True(estado.PuedeAceptarLicencia);
            // Con preconfiguración hace falta un ERP seleccionado
            Assert.False(estado.PuedeInstalar);

            // Turning preconfiguration off removes the need for a selected ERP.
            estado.Preconfigurar = false;
            Assert.True(estado.PuedeInstalar);
        }

        [Fact]
        public void RutaConConfigDesactivaPreconfigurarYRutaDeRedDesactivaServicios()
        {
            // Config.cfg is placed under <path>\<AppID>. Its presence must turn preconfiguration
            // off and lock the option.
            string carpeta = Entorno.CarpetaTemporal();
            Directory.CreateDirectory(Path.Combine(carpeta, Properties.Resources.AppID));
            File.WriteAllText(Path.Combine(carpeta, Properties.Resources.AppID, "Config.cfg"), carpeta);
            ComprobacionEstado estado = new ComprobacionEstado();

            estado.RutaInstalacion = carpeta;
            Assert.False(estado.Preconfigurar);
            Assert.False(estado.PreconfigurarActivado);

            // A UNC path turns preconfiguration back on and disables installing services, both the
            // value and the option.
            estado.RutaInstalacion = @"\\servidor\recurso";
            Assert.True(estado.Preconfigurar);
            Assert.False(estado.InstalarServicios);
            Assert.False(estado.InstalarServiciosActivado);
        }

        [Fact]
        public async Task ObtenerRutaLlevaUnRecursoCompartidoDeEsteEquipoASuCarpetaLocal()
        {
            const string claveRecursos = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";
            // Adds a share to the machine's registry in the REG_MULTI_SZ layout Windows uses, with
            // a Path=C:\Datos line; the finally block removes it.
            using (RegistryKey clave = Registry.LocalMachine.CreateSubKey(claveRecursos))
                clave.SetValue("DatosPrueba", new[] { "MaxUses=4294967295", @"Path=C:\Datos", "ShareName=DatosPrueba", "Type=0" }, RegistryValueKind.MultiString);
            try
            {
                ComprobacionEstado estado = new ComprobacionEstado();
                // A fresh installation appends DefaultFolder to the chosen path.
                string carpeta = @"\" + Properties.Resources.DefaultFolder;

                // This machine's own share maps to its local folder, e.g.
                // \\<machine>\DatosPrueba\Sage gives C:\Datos\Sage, followed by the default
                // folder.
                Assert.Equal(@"C:\Datos\Sage" + carpeta, await estado.ObtenerRuta(@"\\" + Environment.MachineName + @"\DatosPrueba\Sage"));
                // A share on another host stays in UNC form even though a share with the same name
                // exists locally.
                Assert.Equal(@"\\otro\DatosPrueba\Sage" + carpeta, await estado.ObtenerRuta(@"\\otro\DatosPrueba\Sage"));
                // localhost counts as this machine, but a share that is not in the registry keeps
                // its UNC path.
                Assert.Equal(@"\\localhost\NoCompartida" + carpeta, await estado.ObtenerRuta(@"\\localhost\NoCompartida"));

                // For an update the path is returned unchanged, without DefaultFolder.
                estado.TipoInstalacion = ComprobacionEstado.TipoDeInstalacion.Actualizacion;
                Assert.Equal(@"\\otro\DatosPrueba", await estado.ObtenerRuta(@"\\otro\DatosPrueba"));
            }
            finally
            {
                // Only the test value is deleted; the Shares key itself stays.
                using (RegistryKey clave = Registry.LocalMachine.OpenSubKey(claveRecursos, true))
                    clave.DeleteValue("DatosPrueba");
            }
        }
    }
}
