namespace ServiciosPrimarios.Models
{
    public class ResultadoValidacionBDUA
    {
        /// <summary>
        /// Results store these as plain ints, and ValidacionBDEX writes 1, 2, 4 and 5.
        /// Renumbering a member silently changes their meaning.
        /// </summary>
        public enum estadoValidacionEnum
        {
            /// <summary>
            /// 0 is also the default of an unset int status.
            /// </summary>
            Indeterminado = 0,
            PosibleProcederAfiliacion = 1, // (AMARILLO) Daremos una explicación porque pudo ser error al hacer la consulta a Adres y se pueden poner las validaciones para que quede asumido por el sistema
                                           // sin embargo, se dará la opción al usuario de continuar con el flujo aún cuando no se pudo validar en ADRES  
            NoPosibleProcederAfiliacion = 2, // (Rojo) Y se le dará una explicación de por qué no pudo proceder con la afiliación ahora, 
            AdvertenciaValidacion = 3, // (amarillo)
            ErrorValidacion = 4, // (amarillo)
            ErrorLogin = 5, // errores de login (amarillo - opciones de reordenar códigos)
        }
    }
}
