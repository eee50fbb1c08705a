using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Repositorio.Entidades.Repositorios;

namespace Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples
{
    /*
     * Layout dos arquivos EDI de abastecimento (codigoedi 2000) e de pedágio (codigoedi 2010): texto, uma linha por
     * registro, campos de tamanho fixo (posições contadas a partir de 1). Números com ponto decimal (ex. 00000045.500),
     * datas AAAAMMDDHHMMSS; um campo em branco fica vazio. Linhas de outros registros são ignoradas.
     *
     * Registro 000, cabeçalho (a primeira linha do arquivo, nos dois códigos):
     *   001-003  "000"
     *   004-038  identificação do intercâmbio (a que fica em ediprocessado)
     *
     * Registro 200, um abastecimento (edi2000):           Registro 201, uma passagem de pedágio (edi2010):
     *   001-003  "200"                                      001-003  "201"
     *   004-023  fornecedor (CNPJ/CPF/código do posto)      004-023  fornecedor (CNPJ/CPF/código)
     *   024-033  número do documento                        024-033  número do documento
     *   034-047  data e hora de emissão                     034-047  data e hora de emissão
     *   048-057  placa do veículo                           048-057  placa do veículo
     *   058-061  tipo de combustível (produto de origem)    058-069  valor total
     *   062-073  quantidade                                 070-     complemento da descrição (praça), até 255
     *   074-085  valor unitário
     *   086-097  valor total
     *   098-107  marcador (hodômetro)
     *   108-     complemento da descrição do produto, até 255
     */

    /// <summary>Leitor de um arquivo EDI de abastecimento/pedágio (CTF) do código EDI da agenda.</summary>
    public abstract class Edi
    {
        /// <summary>Identificação do intercâmbio do arquivo (a que fica registrada em ediprocessado): lê o cabeçalho, a primeira linha.</summary>
        public virtual string retornoIdentificacaoIntercambio(StreamReader pArquivo)
        {
            string linha = pArquivo.ReadLine();
            return linha != null && linha.StartsWith("000") ? Campo(linha, 4, 35) : null;
        }

        /// <summary>Uma pré-nota por linha de abastecimento/pedágio do arquivo (as linhas depois do cabeçalho).</summary>
        public virtual IEnumerable<pre_notafiscalsimples> trataArquivo(StreamReader pArquivo)
        {
            var preNotas = new List<pre_notafiscalsimples>();
            string linha;
            while ((linha = pArquivo.ReadLine()) != null)
            {
                if (linha.StartsWith(Registro))
                {
                    preNotas.Add(LerLinha(linha));
                }
            }
            return preNotas;
        }

        protected abstract string Registro { get; }

        /// <summary>A pré-nota da linha: os campos comuns (004-057) e os do registro.</summary>
        protected virtual pre_notafiscalsimples LerLinha(string pLinha)
        {
            return new pre_notafiscalsimples
            {
                fornecedor = Campo(pLinha, 4, 20),
                numero = Convert.ToInt64(Campo(pLinha, 24, 10)),
                dtemissao = DateTime.ParseExact(Campo(pLinha, 34, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                veiculo = Campo(pLinha, 48, 10)
            };
        }

        protected static string Campo(string pLinha, int pInicio, int pTamanho)
        {
            if (pLinha.Length < pInicio)
            {
                return null;
            }
            string valor = pLinha.Substring(pInicio - 1, Math.Min(pTamanho, pLinha.Length - pInicio + 1)).Trim();
            return valor.Length == 0 ? null : valor;
        }

        protected static decimal? Numero(string pLinha, int pInicio, int pTamanho)
        {
            string valor = Campo(pLinha, pInicio, pTamanho);
            return valor == null ? (decimal?)null : decimal.Parse(valor, CultureInfo.InvariantCulture);
        }
    }

    public class edi2000 : Edi
    {
        protected override string Registro
        {
            get { return "200"; }
        }

        protected override pre_notafiscalsimples LerLinha(string pLinha)
        {
            var preNota = base.LerLinha(pLinha);
            preNota.tipocombustivel = (int?)Numero(pLinha, 58, 4);
            preNota.quantidadetotalcombustivel = Numero(pLinha, 62, 12);
            preNota.valorunitario = Numero(pLinha, 74, 12);
            preNota.valortotal = Numero(pLinha, 86, 12);
            preNota.marcador = Numero(pLinha, 98, 10);
            preNota.complementodescricaoproduto = Campo(pLinha, 108, 255);
            return preNota;
        }
    }

    public class edi2010 : Edi
    {
        protected override string Registro
        {
            get { return "201"; }
        }

        protected override pre_notafiscalsimples LerLinha(string pLinha)
        {
            var preNota = base.LerLinha(pLinha);
            preNota.valortotal = Numero(pLinha, 58, 12);
            preNota.complementodescricaoproduto = Campo(pLinha, 70, 255);
            return preNota;
        }
    }
}
