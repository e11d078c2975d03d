/*
 * Exercises the helper classes against the real machine: the libraries embedded as resources, file
 * copying with rollback, zip extraction with and without a password, the uninstall registry entry,
 * and service calls on a service that does not exist. Files go into folders from
 * Entorno.CarpetaTemporal. The registry test writes a key under HKEY_LOCAL_MACHINE and deletes it
 * again.
 */
using AppInstaller.Clases;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace AppInstaller.Tests
{
    public class ClasesTests
    {
        [Fact]
        public void LosRecursosLlevanLasLibreriasQueCargaAssemblyResolve()
        {
            // App busca cada librería por su nombre con los puntos cambiados por guiones bajos
            foreach (string libreria in new[] { "AppVersions", "Newtonsoft.Json", "ICSharpCode.SharpZipLib", "CSharpLib" })
            {
                // Resource names are the library names with dots replaced by underscores, e.g.
                // Newtonsoft.Json is read as Newtonsoft_Json. Loading the bytes and comparing the
                // assembly name checks that each resource holds that library.
                byte[] bytes = (byte[])Properties.Resources.ResourceManager.GetObject(libreria.Replace(".", "_"));
                Assert.Equal(libreria, Assembly.Load(bytes).GetName().Name);
            }
        }

        [Fact]
        public async Task CopiaFallidaRestauraLasVersionesAnteriores()
        {
            // The destination starts with an older App.exe, while Nueva.dll exists only in the
            // source. This covers both branches of RestaurarArchivos.
            string origen = Entorno.CarpetaTemporal();
            string destino = Entorno.CarpetaTemporal();
            File.WriteAllText(Path.Combine(origen, "App.exe"), "nueva");
            File.WriteAllText(Path.Combine(destino, "App.exe"), "anterior");
            File.WriteAllText(Path.Combine(origen, "Nueva.dll"), "nueva");
            GestorCopiaArchivos gestor = new GestorCopiaArchivos(origen, destino);

            // App.exe is backed up before it is overwritten; Nueva.dll has nothing to back up and
            // is only recorded.
            Assert.True(await gestor.CopiarArchivo("App.exe"));
            Assert.True(await gestor.CopiarArchivo("Nueva.dll"));
            Assert.Equal("nueva", File.ReadAllText(Path.Combine(destino, "App.exe")));
            // The name is added to archivosCopiados before the copy throws, so restoring later
            // includes a file that was never written.
            Assert.False(await gestor.CopiarArchivo("NoExiste.dll"));

            // No errors are expected: deleting the never-written NoExiste.dll does not throw when
            // the file is absent.
            Assert.Empty(await gestor.RestaurarArchivos());
            // App.exe comes back from its backup, and Nueva.dll is deleted because it had no
            // earlier version.
            Assert.Equal("anterior", File.ReadAllText(Path.Combine(destino, "App.exe")));
            Assert.False(File.Exists(Path.Combine(destino, "Nueva.dll")));
        }

        [Theory]
        [InlineData("")]
        [InlineData("clave")]
        public void ExtractZipContentExtraeElArchivo(string password)
        {
            string origen = Entorno.CarpetaTemporal();
            string salida = Entorno.CarpetaTemporal();
            File.WriteAllText(Path.Combine(origen, "appinfo.xml"), "<App/>");
            string archivoZip = Path.Combine(Entorno.CarpetaTemporal(), "version.zip");
            // An empty password is passed to FastZip as null so the archive is unencrypted. This
            // matches ExtractZipContent, which skips an empty password.
            new FastZip { Password = password == "" ? null : password }.CreateZip(archivoZip, origen, false, null);

            Zip.ExtractZipContent(archivoZip, password, salida);

            Assert.Equal("<App/>", File.ReadAllText(Path.Combine(salida, "appinfo.xml")));
        }

        [Fact]
        public void CreateUninstallerRegistraLaDesinstalacionYRemoveUninstallerLaQuita()
        {
            const string clave = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PRUEBAAPP";
            string carpeta = Entorno.CarpetaTemporal();
            string instalador = Path.Combine(carpeta, "AppInstaller.exe");

            // Success is reported as an empty string. InstallLocation must be the folder of the
            // installer path, not the path itself.
            Assert.Equal("", Registro.CreateUninstaller("APLICACIÓN PRUEBA", "1.2.0", "PRUEBAAPP", instalador));
            using (RegistryKey entrada = Registry.LocalMachine.OpenSubKey(clave))
            {
                Assert.Equal("APLICACIÓN PRUEBA", entrada.GetValue("DisplayName"));
                Assert.Equal("1.2.0", entrada.GetValue("DisplayVersion"));
                Assert.Equal(carpeta, entrada.GetValue("InstallLocation"));
                Assert.Equal("\"" + instalador + "\" REMOVE \"" + carpeta + "\\appinfo.xml\" MOVEINSTALLER", entrada.GetValue("UninstallString"));
            }

            Assert.Equal("", Registro.RemoveUninstaller("PRUEBAAPP"));
            // After removal OpenSubKey returns null because the key is gone.
            Assert.Null(Registry.LocalMachine.OpenSubKey(clave));
        }

        [Fact]
        public async Task UnServicioQueNoExisteNoEstaInstaladoYNoSePuedeDetener()
        {
            Assert.False(ServiceManager.ServicioInstalado("ServicioQueNoExiste"));
            // Stopping an unknown service must return a message, not throw.
            Assert.NotEqual("", await ServiceManager.DetenerServicio("ServicioQueNoExiste"));
            // A missing executable makes InstallUtil fail, or fail to start, and either way a
            // message comes back.
            Assert.NotEqual("", await ServiceManager.InstalarServicio(Path.Combine(Entorno.CarpetaTemporal(), "NoExiste.exe"), true, false));
        }
    }
}
