/*
 * Checks Version against the local versions service that Entorno starts once per process. Two
 * outcomes are covered for each operation: ObtenerVersion returns the version 7 metadata or a
 * NotFound result for an unknown app, and DescargarActualizacion returns the bytes written to
 * version7.zip while reporting progress, or fails on a missing file or a cancelled token.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Version = AppVersions.Library.Version;

namespace AppInstaller.Tests
{
    public class VersionTests
    {
        // Progress<T> informa a través del contexto de sincronización; éste guarda cada valor al momento
        private class ProgresoSincrono : System.IProgress<int>
        {
            /// <summary>
            /// Kept in the order of the Report calls, so the last element is the final progress
            /// value.
            /// </summary>
            public List<int> Valores { get; } = new List<int>();
            public void Report(int valor) { Valores.Add(valor); }
        }

        public VersionTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test, but only
            // the first call starts the server and sets APPVERSIONS_URL.
            Entorno.IniciarServidor();
        }

        [Fact]
        public async Task ObtenerVersionDevuelveLaUltimaVersionOElErrorDelServicio()
        {
            Version.ResultadoConsulta<Version> resultado = await Version.ObtenerVersion(Properties.Resources.AppID);
            Assert.True(resultado.is_success);
            // The expected values match the version.json that Entorno writes: version_number 7 and
            // min_database_version 3.
            Assert.Equal(7, resultado.data.version_number);
            Assert.Equal(3, resultado.data.min_database_version);
            Assert.Equal("1.7.0", resultado.data.version_code);
            Assert.Equal("version7.zip", resultado.data.file_name);

            Version.ResultadoConsulta<Version> desconocida = await Version.ObtenerVersion("NOEXISTE");
            Assert.False(desconocida.is_success);
            Assert.Equal(HttpStatusCode.NotFound, desconocida.result_code);
            Assert.Null(desconocida.data);
        }

        [Fact]
        public async Task DescargarActualizacionDevuelveElArchivoInformandoDelProgreso()
        {
            Version version = (await Version.ObtenerVersion(Properties.Resources.AppID)).data;
            ProgresoSincrono progreso = new ProgresoSincrono();

            Version.ResultadoConsulta<byte[]> resultado = await version.DescargarActualizacion(progreso);

            Assert.True(resultado.is_success);
            Assert.Equal(Entorno.ArchivoVersion, resultado.data);
            // More than one report shows that progress arrived during the download and not only at
            // the end.
            Assert.True(progreso.Valores.Count > 1);
            Assert.Equal(100, progreso.Valores[progreso.Valores.Count - 1]);
        }

        [Fact]
        public async Task DescargaDeUnArchivoQueNoExisteOCanceladaNoTieneExito()
        {
            // Names an existing app and version but a file the server never wrote, so the service
            // answers NotFound.
            Version noExiste = new Version { app_id = Properties.Resources.AppID, version_number = 7, file_name = "noexiste.zip" };
            Version.ResultadoConsulta<byte[]> resultado = await noExiste.DescargarActualizacion();
            Assert.False(resultado.is_success);
            Assert.Equal(HttpStatusCode.NotFound, resultado.result_code);

            Version version = (await Version.ObtenerVersion(Properties.Resources.AppID)).data;
            // The token is already cancelled, and the call is expected to return an unsuccessful
            // result carrying the marker message rather than throw.
            Version.ResultadoConsulta<byte[]> cancelada = await version.DescargarActualizacion(null, new CancellationToken(true));
            Assert.False(cancelada.is_success);
            Assert.Equal("[OPERATION_CANCELED]", cancelada.message);
        }
    }
}
