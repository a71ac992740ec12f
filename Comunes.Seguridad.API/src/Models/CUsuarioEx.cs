using EVDANO.Seguridad.Servicio;
using System.Security.Principal;

namespace Comunes.Seguridad.API.Models
{
    [Serializable]
    public class CUsuarioEx : CUsuario
    {
        public string? ConnectionId { get; set; }

        public void Autenticar(string loginUser)
        {
            // Operations and Modules are refreshed only when autenticar succeeds; otherwise they
            // keep their previous contents.
            if (autenticar(loginUser))
            {
                FillData();
            }
        }

        /// <summary>
        /// Llama a este método siempre después de completar en la base de datos los grupos y operaciones del usuario
        /// </summary>
        public void FillData()
        {
            // Takes a snapshot; later changes to operaciones or modulos appear only after another
            // FillData call.
            Operations = [.. operaciones.Keys];
            Modules = [.. modulos.Select(x => x.id)];
        }

        public List<int> Operations { get; protected set; } = [];
        public List<int> Modules { get; protected set; } = [];
    }
}
