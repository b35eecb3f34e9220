namespace nfsecomum
{
    using System;
    using System.IO;

    /// <summary>
    /// The integrator's log: one plain file, integrador.log, beside the running program.
    /// </summary>
    public static class Log
    {
        static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.log"),
                                   DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
            }
        }
    }
}
