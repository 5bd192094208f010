// Does the host's part that a Delphi MIDAS client does through COM (ProgId KSlAdmcbBD.KSlAdmcb).
// Use: Cliente <server host:port> <service> <user> <password> <provider>
using System;
using AppServerBridge;

namespace Cliente
{
    static class Program
    {
        static void Main(string[] args)
        {
            var cliente = new AppServerClient();
            // Must come before any other call. args[0] is host:port and args[1] is the service
            // name.
            cliente.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int resultado = cliente.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
            // datos is cast to an array only when login returned 0.
            Console.WriteLine(resultado == 0 ? "Login: " + string.Join(", ", (object[])datos) : "Login rechazado: " + error);
            if (resultado == 0)
            {
                Console.WriteLine("Fecha del servidor: " + cliente.BuscarFechaServidor());
                Console.WriteLine("Proveedores: " + cliente.AS_GetProviderNames());
                int registros;
                object parametros = DBNull.Value, owner = null;
                // A Count of -1 asks for every row. A Params of DBNull.Value passes no parameters.
                Console.WriteLine(cliente.AS_GetRecords(args[4], -1, out registros, 0, "", ref parametros, ref owner));
            }
            cliente.Dispose();
        }
    }
}
