namespace ZalvaZoWebApp.Models
{
    /// <summary>
    /// Una línea del archivo cargado que falló la validación, con todos sus mensajes.
    /// </summary>
    public class ErrorCargueArchivo(int linea, string texto)
    {
        public int Linea { get; } = linea;
        public string Texto { get; } = texto;
        public List<string> Errores { get; } = [];

        public void AddError(string message) => Errores.Add(message);

        /// <summary>
        /// La línea tal como venía en el archivo, seguida de sus errores; es la línea del log de errores.
        /// </summary>
        public override string ToString() => $"{Texto} => {string.Join(" ", Errores)}";
    }
}
