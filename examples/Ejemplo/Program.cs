// A client program's part: it creates KNmImche (on Windows, through COM with the ProgId
// KNmImcheBD.KNmImche), logs in, makes a table, puts rows in and reads them back.
// Usage: mono Ejemplo.exe host:puerto servicio usuario clave
using System;
using KNmImcheBD;

namespace Ejemplo
{
    class Program
    {
        static int Main(string[] args)
        {
            KNmImche servidor = new KNmImche();
            servidor.Set_Appserver(args[0], args[1]);

            object datosSalida;
            string error;
            if (servidor.ProgramLogin(new object[] { args[2], args[3] }, out datosSalida, out error) != 0)
            {
                Console.WriteLine("Ingreso rechazado: " + error);
                servidor.Dispose();
                return 1;
            }

            object filasSql;
            servidor.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS empleados (codigo INTEGER, nombre TEXT)" }, out filasSql, out error);

            int errores;
            object ownerData = null;
            servidor.AS_ApplyUpdates("empleados", "1\tAna\n2\tLuis\n3\tMarta", -1, out errores, ref ownerData);
            Console.WriteLine("Filas con error: " + errores);

            int filas;
            object parametros = DBNull.Value;
            object registros = servidor.AS_GetRecords("empleados", -1, out filas, 0, null, ref parametros, ref ownerData);
            Console.WriteLine(filas + " filas:");
            Console.WriteLine(registros);

            Console.WriteLine("Fecha del servidor: " + servidor.BuscarFechaServidor());
            servidor.Dispose();
            return 0;
        }
    }
}
