/*
 * Pairs a temporary file name with a file's name and size.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalvaZoWebApp.Services;

record ArchivoInfo(string TempFileName, string Name, decimal Size)
{
    /// <summary>
    /// Leaves TempFileName out; only Name and Size appear.
    /// </summary>
    public override string ToString() => $"Name: {Name}; Size: {Size}";
}
