/*
 * Wraps the Windows service work the installer needs: checking whether a service exists, stopping
 * or starting one, and registering or removing a service executable by running InstallUtil.exe.
 * The three async methods do their work inside Task.Run and turn every exception into a message,
 * so callers test for an empty string instead of catching. DetenerServicio and IniciarServicio
 * both go through CambiarEstado and differ only in the target state and the message prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace AppInstaller.Clases
{
    /// <summary>
    /// Gestión de los servicios de Windows de la aplicación. Los métodos no lanzan excepciones:
    /// devuelven "" si todo ha ido bien o el mensaje de error.
    /// </summary>
    public static class ServiceManager
    {
        /// <summary>
        /// Service names are matched case-insensitively against every installed service.
        /// </summary>
        public static bool ServicioInstalado(string nombre)
        {
            try
            {
                return ServiceController.GetServices().Any(servicio => servicio.ServiceName.Equals(nombre, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // A failure while listing services also reports false, so an error cannot be told
                // apart from a missing service.
                return false;
            }
        }

        public static Task<string> DetenerServicio(string nombre)
        {
            return CambiarEstado(nombre, ServiceControllerStatus.Stopped, "Error al detener el servicio ");
        }

        public static Task<string> IniciarServicio(string nombre)
        {
            return CambiarEstado(nombre, ServiceControllerStatus.Running, "Error al iniciar el servicio ");
        }

        /// <summary>
        /// Registra, o con desinstalar elimina, el ejecutable del servicio con el InstallUtil.exe del .NET Framework.
        /// </summary>
        public static Task<string> InstalarServicio(string rutaEjecutable, bool x64, bool desinstalar)
        {
            // The message is built before the task starts, so both a non-zero exit code and an
            // exception carry the same prefix and executable path.
            string mensajeError = (desinstalar ? "Error al desinstalar el servicio " : "Error al instalar el servicio ") + rutaEjecutable;
            return Task.Run(() =>
            {
                try
                {
                    // The bitness picks the framework folder, e.g. x64 true gives
                    // <Windows>\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe. The same
                    // executable would be registered under the other framework with x64 false.
                    string installUtil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", x64 ? "Framework64" : "Framework", "v4.0.30319", "InstallUtil.exe");
                    using (Process proceso = new Process())
                    {
                        proceso.StartInfo.FileName = installUtil;
                        // The path is quoted so spaces survive, and "/u " switches InstallUtil to
                        // uninstalling.
                        proceso.StartInfo.Arguments = (desinstalar ? "/u " : "") + "\"" + rutaEjecutable + "\"";
                        // Redirecting standard output requires UseShellExecute to be false.
                        proceso.StartInfo.UseShellExecute = false;
                        proceso.StartInfo.CreateNoWindow = true;
                        proceso.StartInfo.RedirectStandardOutput = true;
                        proceso.Start();
                        // All output is read before WaitForExit, because waiting first can block
                        // for good once the child fills the redirected pipe.
                        string salida = proceso.StandardOutput.ReadToEnd();
                        proceso.WaitForExit();
                        // On failure the captured InstallUtil output is appended after the message
                        // so the caller sees its explanation.
                        return proceso.ExitCode == 0 ? "" : mensajeError + ":\n" + salida;
                    }
                }
                catch (Exception e)
                {
                    return mensajeError + ": " + e.Message;
                }
            });
        }

        // Detiene o inicia el servicio y espera hasta que llega al estado pedido
        private static Task<string> CambiarEstado(string nombre, ServiceControllerStatus estado, string mensajeError)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (ServiceController servicio = new ServiceController(nombre))
                    {
                        // Stop on a service that is already stopped throws, so a command is sent
                        // only when the current state differs from the target.
                        if (servicio.Status != estado)
                        {
                            if (estado == ServiceControllerStatus.Stopped)
                                servicio.Stop();
                            else
                                servicio.Start();
                        }
                        // WaitForStatus has no timeout here, so the task completes only when the
                        // service reports the requested state. It returns at once when no command
                        // was needed.
                        servicio.WaitForStatus(estado);
                    }
                    return "";
                }
                catch (Exception e)
                {
                    // For an unknown name, the constructor does not fail but reading Status
                    // throws; that exception ends up here, e.g. "Error al detener el servicio X:
                    // ...".
                    return mensajeError + nombre + ": " + e.Message;
                }
            });
        }
    }
}
