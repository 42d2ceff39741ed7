/*
 * Logs into the application server at the host and port given as the first two arguments, using
 * the user and password that follow, and prints the error text and stops when login returns 1. It
 * then creates and fills CLIENTES, and prints every record as a packet, the row count and the
 * server's date.
 */
using System;

namespace Ejemplo
{
    /// <summary>
    /// Plays the COM client: mono Ejemplo.exe HOST PORT USER PASSWORD.
    /// </summary>
    public static class Programa
    {
        public static void Main(string[] args)
        {
            // The COM client creates it by its ProgId, KNmRelerBD.KNmReler; Mono has no COM.
            KNmRelerBD.KNmReler reler = new KNmRelerBD.KNmReler();
            reler.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            if (reler.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) == 1)
            {
                Console.WriteLine(error);
                return;
            }
            reler.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS CLIENTES (ID INTEGER, NOMBRE TEXT)" }, out datos, out error);
            // Values after the SQL bind in order as @p0 to @p3.
            reler.EjecutarSQL(new object[] { "INSERT INTO CLIENTES VALUES (@p0, @p1), (@p2, @p3)", 1, "Ana", 2, "Luis" }, out datos, out error);
            int filas;
            object parametros = DBNull.Value;
            object propietario = null;
            Console.WriteLine(reler.AS_GetRecords("CLIENTES", -1, out filas, 0, null, ref parametros, ref propietario));
            Console.WriteLine("RecsOut: " + filas);
            Console.WriteLine("Fecha del servidor: " + reler.BuscarFechaServidor());
            reler.Dispose();
        }
    }
}
