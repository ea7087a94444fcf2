/*
 * Logs in to the application server named by the first two arguments, using the user and password
 * from the last two, with a default for each missing argument. It then prints the server's date,
 * and for each name in the comma-separated provider list it prints the name and each record as
 * values joined by " | ".
 */
using System;
using KactusClient;

namespace Example
{
    // Lo que hace un programa Delphi de Kactus con AppServerClient: ingresa, pide la fecha del servidor
    // y lee cada proveedor. Argumentos: servidor, servicio, usuario, clave.
    class Program
    {
        static int Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "localhost:8523";
            string service = args.Length > 1 ? args[1] : "KNmIcqadWCF";
            string user = args.Length > 2 ? args[2] : "ADMIN";
            string password = args.Length > 3 ? args[3] : "ADMIN";

            // The using block disposes the client on both exits, including the early return after
            // a failed login.
            using (var cliente = new AppServerClient())
            {
                cliente.Set_Appserver(server, service);
                object datos;
                string error;
                // Only a result of 1 counts as a rejected login; it prints the message from error
                // and exits with code 1, and any other value goes on to the calls below.
                if (cliente.ProgramLogin(new object[] { user, password }, out datos, out error) == 1)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                Console.WriteLine(cliente.BuscarFechaServidor());
                foreach (var nombre in ((string)cliente.AS_GetProviderNames()).Split(','))
                {
                    Console.WriteLine(nombre);
                    int recsOut;
                    object parametros = "", owner = null;
                    // The result is cast to object[] and each element to object[], so a record
                    // that is not an array throws InvalidCastException.
                    foreach (object[] fila in (object[])cliente.AS_GetRecords(nombre, -1, out recsOut, 0, "", ref parametros, ref owner))
                        Console.WriteLine("  " + string.Join(" | ", fila));
                }
            }
            return 0;
        }
    }
}
