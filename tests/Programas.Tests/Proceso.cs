/*
 * Runs an external program from the repository root and returns its exit code and captured stdout.
 * The root is found once, by climbing up from the test binaries' folder to the first one that
 * contains "stubs".
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Programas.Tests
{
    // Corre un comando desde la raiz del repositorio y devuelve su codigo y su salida.
    public static class Proceso
    {
        public static readonly string Raiz = BuscarRaiz();

        private static string BuscarRaiz()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static (int Codigo, string Salida) Ejecutar(string archivo, string preparar, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(archivo);
            foreach (string a in args) info.ArgumentList.Add(a);
            info.WorkingDirectory = Raiz;
            info.RedirectStandardOutput = true;
            // A non-null preparar reaches the stub script as the HOST_SETUP environment variable.
            if (preparar != null) info.Environment["HOST_SETUP"] = preparar;
            using (Process p = Process.Start(info))
            {
                // Stdout is read to the end before WaitForExit, so a child that fills the pipe
                // cannot block waiting for a reader.
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, salida);
            }
        }
    }
}
