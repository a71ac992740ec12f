/*
 * Pins CExportFile's CSV output exactly across its overloads, and checks CXml's site-map lookup.
 * Tabla builds one row whose name holds a quote, a semicolon, CRLF and a bare CR, next to two id
 * columns. The expected strings show the exports turning semicolons in data into dots, line breaks
 * into LF, and, in the single-table forms, the two id columns into =Texto formulas padded to 2 and
 * 5 digits. Exportar gives the export a temp path, reads the path it returns, and always deletes
 * the temp file.
 */
using System.Data;
using EVDANO.CLib.Data;

namespace ZalvaZo.Tests.Seguridad;

public class ExportacionTests
{
    private static DataTable Tabla()
    {
        var tabla = new DataTable();
        tabla.Columns.Add("Nombre");
        tabla.Columns.Add("Id Departamento");
        tabla.Columns.Add("Id Municipio");
        // One cell exercises every escaping rule at once: quote, semicolon, CRLF and bare CR.
        tabla.Rows.Add("a\"b;c\r\nd\re", "5", "11001");
        return tabla;
    }

    private static string Exportar(Func<string, string> exportar)
    {
        string archivo = Path.GetTempFileName();
        // Reads whatever path the export returns. Only the temp path is deleted.
        try { return File.ReadAllText(exportar(archivo)); }
        finally { File.Delete(archivo); }
    }

    [Fact]
    public void Con_comillas_escapa_valores_y_escribe_formulas_de_departamento_y_municipio()
    {
        // With quoting, every value is wrapped in quotes and inner quotes are doubled, including
        // those around each formula's padding text.
        Assert.Equal(
            "\"Nombre\";\"Id Departamento\";\"Id Municipio\"\n\"a\"\"b.c\nd\ne\";\"=Texto(5;\"\"00\"\")\";\"=Texto(11001;\"\"00000\"\")\"\n",
            Exportar(f => CExportFile.exportToCsvFile(Tabla(), f, ";")));
    }

    [Fact]
    public void Sin_comillas_quita_todas_y_cada_forma_pone_encabezados_y_separadores_a_su_modo()
    {
        // With its quote-removal flag, this form writes the given header text verbatim and strips
        // every quote, including the data quote and the formula's padding quotes, e.g.
        // =Texto(5;00).
        Assert.Equal("N|D|M\nab.c\nd\ne|=Texto(5;00)|=Texto(11001;00000)\n",
            Exportar(f => CExportFile.exportToCsvFile(Tabla(), f, "|", "N|D|M", true, false)));
        // The seven-argument form with a comma writes the header unquoted but still quotes each
        // data value.
        Assert.Equal("Nombre,Id Departamento,Id Municipio\n\"a\"\"b.c\nd\ne\",\"=Texto(5;\"\"00\"\")\",\"=Texto(11001;\"\"00000\"\")\"\n",
            Exportar(f => CExportFile.exportToCsvFile(Tabla(), f, ",", "", true, true, false)));
        // Sin encabezado automático ni texto de encabezados no hay primera línea.
        Assert.StartsWith("ab.c", Exportar(f => CExportFile.exportToCsvFile(Tabla(), f, ",", "", false, false)));
        // La forma con dc deja el separador también tras el último valor y no escapa comillas.
        Assert.Equal("\"Nombre\";\"Id Departamento\";\"Id Municipio\"\na\"b.c\r\nd\re;5;11001;\n",
            Exportar(f => CExportFile.exportToCsvFile(Tabla(), f, ";", "", true, 0)));
        // For a DataSet, each table contributes its row with no header. Quotes are doubled but
        // values are not wrapped, and the ids stay plain numbers.
        var conjunto = new DataSet();
        conjunto.Tables.Add(Tabla());
        conjunto.Tables.Add(Tabla().Copy());
        Assert.Equal("a\"\"b.c\nd\ne,5,11001\na\"\"b.c\nd\ne,5,11001\n", Exportar(f => CExportFile.exportToCsvFile(conjunto, f, ",")));
    }

    [Fact]
    public void La_exportacion_por_bloques_agrega_al_archivo_con_titulos_y_fechas_dd_MM_yyyy()
    {
        var tabla = new DataTable();
        // The header is expected to use this caption, not the column name.
        tabla.Columns.Add("fecha", typeof(DateTime)).Caption = "Fecha";
        tabla.Columns.Add("valor");
        tabla.Rows.Add(new DateTime(2026, 3, 9), "uno");
        // A DBNull date is written as an empty field.
        tabla.Rows.Add(DBNull.Value, "dos");

        // Con capacidad 1 cada fila vacía el búfer anterior; el orden y el contenido se mantienen.
        string texto = Exportar(f =>
        {
            // The first call writes the header with a buffer capacity of 1. The second passes
            // false and appends to the same file, so the expected text has one header and both
            // rows twice.
            CExportFile.exportToCsvFile(tabla, f, ";", true, 1);
            return CExportFile.exportToCsvFile(tabla, f, ";", false, 0);
        });

        // Dates come out as two-digit day, two-digit month, then four-digit year, separated by
        // slashes.
        Assert.Equal("Fecha;valor\n09/03/2026;uno\n;dos\n09/03/2026;uno\n;dos\n", texto);
    }

    [Fact]
    public void Busca_la_url_en_el_mapa_del_sitio_a_cualquier_profundidad()
    {
        string archivo = Path.GetTempFileName();
        File.WriteAllText(archivo, """
            <siteMap xmlns="http://schemas.microsoft.com/AspNet/SiteMap-File-1.0">
              <siteMapNode url="~/Inicio.aspx" title="Inicio">
                <siteMapNode url="~/A.aspx" title="A"><siteMapNode url="~/Usuarios.aspx" title="Usuarios" /></siteMapNode>
              </siteMapNode>
            </siteMap>
            """);
        try
        {
            // Finds a node nested two levels deep, matching on either title or url. A value that
            // matches nothing returns null.
            Assert.Equal("~/Usuarios.aspx", CXml.searchUrlInSitemap(archivo, "title", "Usuarios"));
            Assert.Equal("~/A.aspx", CXml.searchUrlInSitemap(archivo, "url", "~/A.aspx"));
            Assert.Null(CXml.searchUrlInSitemap(archivo, "title", "Nadie"));
        }
        finally { File.Delete(archivo); }
    }
}
