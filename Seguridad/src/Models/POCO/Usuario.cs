using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Seguridad.Models.POCO
{
    /// <summary>
    /// Los usuarios del sistema.
    /// </summary>
    [Table("usu_Usuario")]
    public class Usuario
    {
        /// <summary>
        /// Identificador del usuario.
        /// </summary>
        [Key]
        [Column("usu_id")]
        public int UsuarioId { get; set; }
        /// <summary>
        /// Login del usuario.
        /// </summary>
        [Required]
        [Column("usu_login")]
        [StringLength(50)]
        [Unicode(false)]
        public string Login { get; set; } = null!;
        /// <summary>
        /// Password is optional, non-Unicode and up to 250 characters. The model applies no format
        /// or hashing rule to it.
        /// </summary>
        [Column("usu_password")]
        [StringLength(250)]
        [Unicode(false)]
        public string? Password { get; set; }
        /// <summary>
        /// Determina si un usuario está activo: 1(el usuario se encuentra activo), 0(el usuario no se encuentra activo).
        /// </summary>
        [Column("usu_activo")]
        public bool? Activo { get; set; }
        /// <summary>
        /// The optional descriptive columns below are nullable, so an unset property is stored as
        /// NULL rather than as an empty string.
        /// </summary>
        [Column("usu_Nombres")]
        [StringLength(200)]
        [Unicode(false)]
        public string? Nombres { get; set; }
        [Column("usu_Documento")]
        [StringLength(255)]
        [Unicode(false)]
        public string? Documento { get; set; }
        /// <summary>
        /// Unidad is a nullable integer with no relationship declared in this model.
        /// </summary>
        [Column("usu_Unidad")]
        public int? Unidad { get; set; }
        [Column("usu_Email")]
        [StringLength(100)]
        [Unicode(false)]
        public string? Email { get; set; }
        /// <summary>
        /// Movil allows at most 20 non-Unicode characters.
        /// </summary>
        [Column("usu_Movil")]
        [StringLength(20)]
        [Unicode(false)]
        public string? Movil { get; set; }
        /// <summary>
        /// Id del origen del usuario segun la tabla uor
        /// </summary>
        [Column("uor_Id")]
        public int UsuarioOrigenId { get; set; }
    }
}
