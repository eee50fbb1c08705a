/*
 * Maps one CT-e access key with its inclusion time and two integer flags: one for sending the
 * subcontracting CT-e and one for downloading the NF-e XML.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Repositorio.Entidades.Repositorios
{
    /// <summary>CT-e da integração VBLOG (subcontratação e download da NF-e).</summary>
    public class xmlintegracaovblog
    {
        [Key, Column(Order = 1)]
        public string chaveacessocte { get; set; }

        public DateTime dtinc { get; set; }
        public int enviarctesubcontratacao { get; set; }
        public int downloadxmlnfe { get; set; }
    }
}
