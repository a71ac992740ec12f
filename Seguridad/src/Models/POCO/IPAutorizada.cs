using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Seguridad.Models.POCO
{
    /// <summary>
    /// The unique index IX_ipa_IP makes the database reject a second row with the same address
    /// text. IP is stored as non-Unicode text of up to 100 characters.
    /// </summary>
    [Table("ipa_IPAutorizada")]
    [Index(nameof(IP), Name = "IX_ipa_IP", IsUnique = true)]
    public class IPAutorizada
    {
        /// <summary>
        /// Identificador unico interno de la IP autorizada
        /// </summary>
        [Key]
        [Column("ipa_Id")]
        public int IPAutorizadaId { get; set; }
        /// <summary>
        /// Dirección IP autorizada
        /// </summary>
        [Required]
        [Column("ipa_IP")]
        [StringLength(100)]
        [Unicode(false)]
        public string IP { get; set; } = null!;
        /// <summary>
        /// Indica que la dirección autorizada está activa
        /// </summary>
        [Column("ipa_Activa")]
        public bool Activa { get; set; }
    }
}
