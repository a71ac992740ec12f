using System.Collections;
using System.ComponentModel;
using ZalvaZo.Comunes.Models;
using ZalvaZoWebApp.Services;
using Servicios.zalvaZo.Models;

namespace ZalvaZoWebApp.Models
{
    /// <summary>
    /// Un archivo cargado para un tipo de consulta: su estado, progreso, errores de validación y las
    /// filas válidas (MasivaList) que se envían al procesar. Los cambios de estado y progreso se
    /// avisan al componente que lo muestra (INotifyStatusChanged) para que la grilla se redibuje.
    /// </summary>
    public class CargueArchivo(string procesoTipo, TipoServicioConsulta tipoCertificado, string fullName, string nombreArchivo, INotifyStatusChanged caller) : INotifyPropertyChanged
    {
        private ProcesoCargueEstado _procesoEstado = ProcesoCargueEstado.Cargue;
        private int _progreso;

        public event PropertyChangedEventHandler? PropertyChanged;

        public System.Guid Id { get; } = System.Guid.NewGuid();
        public string ProcesoTipo { get; } = procesoTipo;
        public TipoServicioConsulta TipoCertificado { get; } = tipoCertificado;
        public string? FullName { get; } = fullName;
        public string NombreArchivo { get; } = nombreArchivo;
        public DateTime FechaCargue { get; } = DateTime.UtcNow.AddHours(-5);
        /// <summary>Nombre del log de errores y, después de procesar, el id del proceso en el back end.</summary>
        public string? Guid { get; set; }
        public string? Header { get; set; }
        public int TotalRegistros { get; set; }
        public int RegistrosInvalidos { get; set; }
        public int ErrorCodigo { get; set; }
        public string? Resultado { get; set; }
        public bool Procesar { get; set; }
        public IList? MasivaList { get; set; }
        public List<ErrorCargueArchivo> Errores { get; } = [];

        public string Estado => ZalvaZoWebAppService.GetProcesoEstadoText(ProcesoEstado);

        public ProcesoCargueEstado ProcesoEstado
        {
            get => _procesoEstado;
            set { if (_procesoEstado != value) { _procesoEstado = value; OnPropertyChanged(nameof(ProcesoEstado)); } }
        }

        public int Progreso
        {
            get => _progreso;
            set { if (_progreso != value) { _progreso = value; OnPropertyChanged(nameof(Progreso)); } }
        }

        public void ActualizarEstado(ProcesoCargueEstado procesoEstado, int progreso)
        {
            ProcesoEstado = procesoEstado;
            Progreso = progreso;
        }

        /// <summary>
        /// Resume la validación en Resultado y marca para procesar la entrada que tiene filas válidas.
        /// </summary>
        public void ConfigureResultado()
        {
            var validos = MasivaList?.Count ?? 0;
            Procesar = validos > 0;
            Resultado = Errores.Count > 0
                ? $"Falló la validación de {Errores.Count} registro{(Errores.Count > 1 ? "s" : "")}"
                : $"{validos} registro{(validos != 1 ? "s" : "")} válido{(validos != 1 ? "s" : "")}";
            OnPropertyChanged(nameof(Resultado));
        }

        // The caller redraws on its own renderer context; the notice is not awaited because the
        // service may run this inside that context.
        private void OnPropertyChanged(string propertyName) => _ = caller?.OnNotifyStatusChanged(false, PropertyChanged, this, propertyName);

        public override string ToString() => $"{NombreArchivo} ({TipoCertificado}): {Estado} {Progreso}%";
    }
}
