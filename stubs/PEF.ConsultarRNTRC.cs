// Stand-in for EDIWS PEF.asmx ConsultarRNTRC: the electronic freight payment (PEF) administrator's query of the vehicle
// owner's RNTRC registration at ANTT.
// Rule applied: the owner (cnpjCpfCodigo) must be in cadastro and the administradora informed (> 0), else Erro. A person
// (CPF, 11 digits) is a TAC; a company (CNPJ, 14 digits) is equiparado a TAC when it owns at most 3 vehicles
// (veiculo.proprietario), otherwise it is an ETC; anything else is not a valid CNPJ/CPF (Erro).
// AnttRntrcEquiparadoTac = TAC or equiparado.
using System;
using System.Linq;

namespace Stubs
{
    public static class PEFConsultarRNTRC
    {
        [Operacao("PEF.asmx", "ConsultarRNTRC")]
        public static string ConsultarRNTRC(Requisicao r)
        {
            string proprietario = r.Texto("cnpjCpfCodigo") ?? "";
            string digitos = new String(proprietario.Where(Char.IsDigit).ToArray());

            if (r.Inteiro("administradora") <= 0)
            {
                return Servidor.Elementos("Erro", true, "MensagemCompleta", "Administradora do PEF não informada.");
            }
            if (Banco.Consultar("SELECT 1 FROM cadastro WHERE cnpjcpfcodigo = @p0", proprietario).Count == 0)
            {
                return Servidor.Elementos("Erro", true, "MensagemCompleta", "RNTRC não encontrado para " + proprietario + ".");
            }
            if (digitos.Length == 11)
            {
                return Servidor.Elementos("Erro", false, "MensagemCompleta", "Proprietário " + proprietario + " é TAC.", "AnttRntrcEquiparadoTac", true);
            }
            if (digitos.Length != 14)
            {
                return Servidor.Elementos("Erro", true, "MensagemCompleta", proprietario + " não é um CNPJ/CPF válido para o RNTRC.");
            }

            long veiculos = Convert.ToInt64(Banco.Consultar("SELECT count(*) AS n FROM veiculo WHERE proprietario = @p0", proprietario)[0]["n"]);
            bool equiparado = veiculos <= 3;
            return Servidor.Elementos("Erro", false, "MensagemCompleta", String.Format("Proprietário {0} com {1} veículo(s): {2}.", proprietario, veiculos, equiparado ? "equiparado a TAC" : "ETC"),
                "AnttRntrcEquiparadoTac", equiparado);
        }
    }
}
