/*
 * Holds CHV_CTE, a DT_CANC DateTime, and nProt_CANC and NSU strings; it has no logic.
 */
using System;

namespace Repositorio.Entidades.DraleMexService.VBLOG
{
    public class grupoDocCanc
    {
        public string CHV_CTE { get; set; }
        public DateTime DT_CANC { get; set; }
        public string nProt_CANC { get; set; }
        public string NSU { get; set; }
    }
}
