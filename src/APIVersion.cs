/*
 * A small JSON service over HTTP that saves version records to SQL Server. Main builds a
 * connection string from an optional server argument and two environment variables, and stores it
 * in Parametros.conexion. It then starts an HttpListener on localhost port 5000 and runs the
 * request loop on a background task until a key is pressed. A POST to /api/productos turns the
 * body into a Versiones and passes it to clsFunciones.AddVersion, which inserts the row. A GET to
 * /api/getproducto/ followed by a number answers that the product was found.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace APIVersion
{
    public class clsFunciones
    {
        /// <summary>
        /// Static, so it is shared by every call; an entry is added only after the insert has run
        /// without throwing.
        /// </summary>
        private static List<Versiones> versiones = new List<Versiones>();
        /// <summary>
        /// Sends Version and Notas as typed parameters rather than pasting them into the SQL text.
        /// Id is not written. Returns true only when the insert completes.
        /// </summary>
        public static bool AddVersion(Versiones version)
        {
            try
            {
                using (SqlConnection conexion = new SqlConnection(Parametros.conexion))
                {
                    conexion.Open();
                    using (SqlCommand command = new SqlCommand("INSERT INTO versiones (version,cambios) VALUES (@version,@cambios)", conexion))
                    {
                        command.Parameters.Add("version", SqlDbType.VarChar, 50);
                        command.Parameters["version"].Value = version.Version;
                        command.Parameters.Add("cambios", SqlDbType.VarChar, 150);
                        command.Parameters["cambios"].Value = version.Notas;
                        command.ExecuteNonQuery();
                        // Added after ExecuteNonQuery, so a rejected insert jumps to the catch and
                        // never reaches the list.
                        versiones.Add(version);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {

                // Any failure, from opening the connection to the insert, is reported as false;
                // its message is printed so that the cause is not lost.
                Console.WriteLine(ex.Message);
                return false;
            }
            
            
        }
    }




    /// <summary>
    /// The shape the POST body is deserialized into; JSON properties are matched to Id, Version and
    /// Notas.
    /// </summary>
    public class Versiones
    {
        public int Id { get; set; }
        public string Version { get; set; }

        public string Notas { get; set; }
    }
    class Program
    {
        

        static void Main(string[] args)
        {
            int puerto = 5000;
            HttpListener listener = new HttpListener();

            // Configurar la conexión a la base de datos
            string connectionString = new SqlConnectionStringBuilder
            {
                DataSource = args.Length > 0 ? args[0] : @"dbserver.example\SQLEXPRESS",
                IntegratedSecurity = false,
                UserID = Environment.GetEnvironmentVariable("VERSIONES_USUARIO") ?? string.Empty,
                Password = Environment.GetEnvironmentVariable("VERSIONES_CLAVE") ?? string.Empty,

                InitialCatalog = "VersionesBD",
            }.ConnectionString;

            // This must be set before the listener starts, because AddVersion reads
            // Parametros.conexion while serving requests.
            Parametros.conexion = connectionString;

            listener.Prefixes.Add($"http://localhost:{puerto}/api/");
            listener.Start();

            Console.WriteLine($"Escuchando en http://localhost:{puerto}/api/");

            // The loop runs on the thread pool while Main blocks on ReadKey; Stop is only reached
            // after a key is pressed.
            Task.Run(() => HandleRequests(listener));

            Console.WriteLine("Presiona cualquier tecla para detener el servidor...");
            Console.ReadKey();
            listener.Stop();
        }

        /// <summary>
        /// Serves one request at a time: each response is written and closed before the next
        /// GetContextAsync call.
        /// </summary>
        static async Task HandleRequests(HttpListener listener)
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;

                var response = context.Response;
                response.ContentType = "application/json";

                string responseString = string.Empty;
                var path = request.Url.AbsolutePath;
                // The path must match exactly, including case, for the insert branch to run.
                if (request.HttpMethod == "POST" && path == "/api/productos")
                {
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        string requestBody = await reader.ReadToEndAsync();
                        // A body that is not valid JSON is answered as not saved, so the request
                        // loop goes on.
                        bool guardado;
                        try
                        {
                            Versiones versiones = JsonConvert.DeserializeObject<Versiones>(requestBody);
                            guardado = clsFunciones.AddVersion(versiones);
                        }
                        catch (JsonException)
                        {
                            guardado = false;
                        }

                        if (guardado) responseString = "{\"message\": \"Producto agregado\"}";
                        else responseString = "{\"message\": \"Error agregando\"}";
                        

                        response.StatusCode = 201;
                    }
                }
                else if(request.HttpMethod == "GET")
                {
                    // For /api/getproducto/42, textoConsulta is 42 and prefijoRuta equals the
                    // prefix, so TryParse yields 42. For a shorter path such as /api/x,
                    // textoConsulta is empty and prefijoRuta is the whole path.
                    string textoConsulta = request.Url.AbsolutePath.Length >= "/api/getproducto/".Length ? request.Url.AbsolutePath.Substring("/api/getproducto/".Length) : string.Empty;
                    // 17 is the length of "/api/getproducto/", so prefijoRuta holds exactly the prefix
                    // when the path is at least that long.
                    string prefijoRuta = request.Url.AbsolutePath.Length >= 17 ? request.Url.AbsolutePath.Substring(0, 17) : request.Url.AbsolutePath;
                    
                         
                        if (prefijoRuta == "/api/getproducto/")
                        {
                            int idProducto;
                            // A tail that is not a number, such as abc, leaves responseString
                            // empty.
                            if (int.TryParse(textoConsulta, out idProducto))
                            {
                                responseString = "{\"message\": \"Producto  encontrado\"}";
                               
                            }
                        }
                    
                       

                        
                }

                else
                {
                    // Reached by any method other than POST or GET, and by a POST to any other
                    // path.
                    responseString = "{\"message\": \"Ruta no encontrada\"}";
                    response.StatusCode = 404;
                }

                // Disposing the writer flushes the text to the output stream before response.Close
                // ends the response.
                using (var writer = new StreamWriter(response.OutputStream))
                {
                    await writer.WriteAsync(responseString);
                }

                response.Close();
            }
        }

        
    }
    /// <summary>
    /// Holds the connection string shared by Main and AddVersion; it stays null until Main assigns
    /// it.
    /// </summary>
    public static class Parametros
    {
        public static string conexion;
    }
}
