using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AppVersions.Library
{
    /// <summary>
    /// Inside this namespace this name hides System.Version. Instances are filled from the
    /// service's JSON, so property names must match its keys.
    /// </summary>
    public class Version
    {
        // Servicio WebApi para el alojamiento de las versiones (la variable de entorno APPVERSIONS_URL, si existe, la sustituye)
        private static string URL => Environment.GetEnvironmentVariable("APPVERSIONS_URL") ?? "https://appversions.example/version/";

        // VERSION
        public int version_number { get; set; }
        public int min_database_version { get; set; }
        /// <summary>
        /// The empty defaults keep a missing JSON field from leaving these strings null. app_id,
        /// version_number and file_name make up the download path.
        /// </summary>
        public string app_id { get; set; } = "";
        public string version_code { get; set; } = "";
        public string version_details { get; set; } = "";
        public string file_name { get; set; } = "";
        /// <summary>
        /// Both methods report every outcome through this object instead of throwing. data stays
        /// null unless the request succeeded.
        /// </summary>
        public class ResultadoConsulta<T>
        {
            public bool is_success { get; set; }
            /// <summary>
            /// Unused is only the starting value, since every path that returns sets a real code.
            /// </summary>
            public HttpStatusCode result_code { get; set; } = HttpStatusCode.Unused;
            public string message { get; set; } = "";
            public T data { get; set; }
        }

        /// <summary>
        /// Never throws. A timeout or cancellation maps to RequestTimeout, and any other exception
        /// maps to InternalServerError with its message.
        /// </summary>
        public static async Task<ResultadoConsulta<Version>> ObtenerVersion(string AppID, string IDInstalacion = "")
        {
            ResultadoConsulta<Version> retorno = new ResultadoConsulta<Version>() { data = null };
            // SecurityProtocol is process-wide. The |= adds TLS 1.1 and 1.2 without removing
            // protocols already enabled, and it affects every later connection in the process.
            try
            {

                // Forzamos TLS1.1 y TLS1.2 para asegurarnos que las llamadas HTTP funcionan en la mayor cantidad de fallos posibles
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                using (HttpClient clienteConsultas = new HttpClient())
                {
                    // Generamos la URL de la API de REST donde se encuentran los datos de la última versión
                    string URLConsulta = "";
                    // With the default URL, IDInstalacion "abc" and AppID "app" give
                    // ".../version/abc/app". Without the ID the URL is ".../version/app".
                    if(IDInstalacion != "")
                    {
                        // Si tiene número de identificación de instalación le pasamos al backend
                        URLConsulta = URL + IDInstalacion + "/" + AppID;
                    }
                    else
                    {
                        //Sino tiene solo pasamos el Id de la aplicación
                        URLConsulta = URL + AppID;
                    }
                    

                    // Enviamos la consulta, pero sin esperar la respuesta todabía, paraluego tener información del error
                    using (HttpResponseMessage response = await clienteConsultas.GetAsync(new Uri(URLConsulta).ToString()))
                    {
                        // Guardamos información sobre el tipo de error
                        retorno.is_success = response.IsSuccessStatusCode;
                        retorno.result_code = response.StatusCode;
                        // message keeps the raw body for both success and error responses. A
                        // deserialization failure falls into the catch below, which resets
                        // is_success to false.
                        retorno.message = await response.Content.ReadAsStringAsync();

                        // Si la respuesta es un 200, proseguimos con la deserialización del JSON
                        if (response.IsSuccessStatusCode)
                        {
                            // Devolvemos el valor y metemos la respuesta en el objeto
                            retorno.data = JsonConvert.DeserializeObject<Version>(retorno.message);

                        }
                    }

                    
                }
            }
            catch (OperationCanceledException)
            {
                // The marker text lets callers tell a cancellation apart from a real server
                // timeout.
                retorno.is_success = false;
                retorno.result_code = HttpStatusCode.RequestTimeout;
                retorno.message = "[OPERATION_CANCELED]";
            }
            catch (Exception ex)
            {
                retorno.is_success = false;
                retorno.result_code = HttpStatusCode.InternalServerError;

                // Si tiene un error interior (no nulo)...
                if (ex.InnerException != null)
                {
                    // ... lo agregamos para obtener más información
                    retorno.message = ex.Message + "\n" + ex.InnerException.Message;
                }
                else
                {
                    // Sino solo ponemos el mensaje de error, porque no tiene un error interior
                    retorno.message = ex.Message;
                }

            }

            return retorno;
        }



        /// <summary>
        /// The whole file is buffered in memory. Progress is reported only when a Progreso is given
        /// and the response has a Content-Length, otherwise the file is copied in one pass.
        /// </summary>
        public async Task<ResultadoConsulta<byte[]>> DescargarActualizacion(IProgress<int> Progreso = null, CancellationToken Token = default(CancellationToken))
        {
            ResultadoConsulta<byte[]> retorno = new ResultadoConsulta<byte[]>() { data = null };
            // In the progress loop the token is checked only between reads, so a read already in
            // progress is not interrupted.
            try
            {
                // Abrimos un cliente HTTP para el envío de la consulta y la recepción de los datos
                using (HttpClient clienteConsultas = new HttpClient())
                {
                    // hago esto para evitarme el problema de los // de la URL
                    string URLConsulta = URL + "/download/"
                        + app_id + "/" + version_number.ToString() + "/" + file_name;

                    // Enviamos la consulta, pero haciendo `await` cuando están los encabezados de los datos, pero no los datos en sí
                    using (HttpResponseMessage response = await clienteConsultas.GetAsync(new Uri(URLConsulta).ToString(), HttpCompletionOption.ResponseHeadersRead, Token))
                    {
                        // Guardamos información sobre el tipo de error
                        retorno.is_success = response.IsSuccessStatusCode;
                        retorno.result_code = response.StatusCode;
                        // Unlike ObtenerVersion, message holds the reason phrase here, not the
                        // response body.
                        retorno.message = response.ReasonPhrase;

                        // Si la respuesta es un 200, proseguimos con la descarga del archivo
                        if (response.IsSuccessStatusCode)
                        {
                            // Obtenemos el tamaño del archivo de la actualización consultando la stream de la respuesta
                            long? contentLength = response.Content.Headers.ContentLength;

                            // Obtenemos la stream con los datos descargados
                            using (Stream stream = await response.Content.ReadAsStreamAsync())
                            {
                                // Creamos un memoryStream para guardar los datos en memoria
                                using (MemoryStream streamEscritura = new MemoryStream())
                                {

                                    // Si no tiene el progreso act
                                    if (Progreso == null || !contentLength.HasValue)
                                    {
                                        // Hacemos un copiado usando un búfer de datos, y lo copiamos a la stream de escritura
                                        await stream.CopyToAsync(streamEscritura, 16384, Token);
                                        // Pasamos los datos a el array de bytes
                                        retorno.data = streamEscritura.ToArray();
                                    }
                                    else
                                    {
                                        // Guarda los datos parcialmente descargados
                                        byte[] buffer = new byte[16384];
                                        // Guarda el progreso actual
                                        int progresoActual = -1;
                                        // Datos descargados actualmente
                                        int receivedBytes = 0;

                                        // Mientras que estén los datos sin descargar
                                        while (true)
                                        {
                                            // Si está requerido cancelar la operacipon anulamos
                                            if (Token.IsCancellationRequested)
                                                throw new OperationCanceledException();

                                            // leemos datos a los búferes de datos
                                            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);

                                            // Si hemos terminado de leer datos...
                                            if (bytesRead == 0)
                                            {
                                                // Evitamos el bloqueo del hilo
                                                await Task.Yield();
                                                // Liberamos la escritura de archivo (deja de esperar la OS)
                                                await streamEscritura.FlushAsync();
                                                // Salimos de la iteración de datos
                                                break;
                                            }
                                                
                                            // Escribimos datos en el memoryStream
                                            await streamEscritura.WriteAsync(buffer, 0, bytesRead);

                                            // Incrementamos los datos descargados parciales
                                            receivedBytes += bytesRead;

                                            // Si el progreso no es nulo...
                                            if (Progreso != null)
                                            {
                                                // Calculamos el porcentaje de la descarga (calculado con la diferencia con la cantidad) y lo convertimos a entero
                                                int porcentaje = (int)((receivedBytes / (double)contentLength) * 100);
                                                // Si el porcentaje es distinto al último progreso...
                                                if (porcentaje != progresoActual)
                                                {
                                                    // Lo reportamos y modificamos el progreso actual
                                                    Progreso.Report(porcentaje);
                                                    // The value is reported only when the whole
                                                    // percentage changes, so there are at most 101
                                                    // reports whatever the chunk count. For example,
                                                    // 8192 of 32768 bytes gives 25.
                                                    progresoActual = porcentaje;
                                                }
                                                    
                                            }

                                        }

                                        // Copiamos en el array de bytes el contenido
                                        retorno.data = streamEscritura.ToArray();
                                    }
                                }

                            }

                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This catches both the token's cancellation and the exception thrown in the read
                // loop, and leaves data null.
                retorno.is_success = false;
                retorno.result_code = HttpStatusCode.RequestTimeout;
                retorno.message = "[OPERATION_CANCELED]";
            }
            catch (Exception ex)
            {
                retorno.is_success = false;
                retorno.result_code = HttpStatusCode.InternalServerError;
                // Only the outer message is kept here, and any inner exception text is dropped.
                retorno.message = ex.Message;
            }

            return retorno;
        }

    }
}
