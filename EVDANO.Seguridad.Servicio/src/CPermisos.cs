/*
 * Serializable pair of a page path and its comma-separated operation ids, read from the permission
 * map.
 */
using System;

namespace EVDANO.Seguridad.Servicio
{
    [Serializable]
    public class CPermisos
    {
        public CPermisos(string pPath, string pOperaciones) { 
            path = pPath;
            operaciones = pOperaciones;
        }

        public string path { get; set; }
        public string operaciones { get; set; }
    }
}
