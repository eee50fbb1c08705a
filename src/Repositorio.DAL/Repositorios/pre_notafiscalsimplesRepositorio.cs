using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class pre_notafiscalsimplesRepositorio : RepositorioBase<pre_notafiscalsimples>
    {
        public pre_notafiscalsimplesRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public pre_notafiscalsimplesRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Se a nota do fornecedor, com o número, a data de emissão e o veículo, já foi importada.</summary>
        public bool verificaNotaImportada(string pFornecedor, long pNumero, DateTime pDtEmissao, string pVeiculo)
        {
            return Convert.ToBoolean(Escalar("SELECT EXISTS (SELECT 1 FROM pre_notafiscalsimples WHERE fornecedor = @p0 AND numero = @p1 AND dtemissao = @p2 AND veiculo = @p3)",
                Parametros(pFornecedor, pNumero, pDtEmissao, pVeiculo)));
        }

        /// <summary>Bloqueio da contabilidade no período da pré-nota: "S" quando a data de entrada cai até a data de bloqueio da empresa.</summary>
        public ValidacaoContabilidadePeriodoAuxiliar verificaBloqueioContabilidade(Transacao pTransacao, pre_notafiscalsimples pPreNota)
        {
            var dtBloqueio = Executar(pTransacao, "SELECT dtbloqueiocontabilidade FROM empresa_configuracao WHERE grupo = @p0 AND empresa = @p1",
                c => c.ExecuteScalar(), pPreNota.grupo, pPreNota.empresa) as DateTime?;
            var retorno = new ValidacaoContabilidadePeriodoAuxiliar { UsuarioPossuiAcessoEspecialDocumentoParaAlterarIgnorandoBloqueioContabilidade = "N" };
            if (dtBloqueio.HasValue && pPreNota.dtentrada.Date <= dtBloqueio.Value)
            {
                retorno.UsuarioPossuiAcessoEspecialDocumentoParaAlterarIgnorandoBloqueioContabilidade = "S";
                retorno.mensagem = String.Format("Contabilidade bloqueada até {0:dd/MM/yyyy}: a nota com entrada em {1:dd/MM/yyyy} não pode ser gerada.", dtBloqueio.Value, pPreNota.dtentrada);
            }
            return retorno;
        }

        /// <summary>Preenche na pré-nota o cavalo ligado ao veículo.</summary>
        public void buscaCavalo(Transacao pTransacao, pre_notafiscalsimples pPreNota)
        {
            pPreNota.cavalo = Executar(pTransacao, "SELECT cavalo FROM veiculo WHERE placa = @p0", c => c.ExecuteScalar(), pPreNota.veiculo) as string;
        }

        /// <summary>Marcador (hodômetro) anterior do veículo.</summary>
        public fnc_busca_marcador_veiculo buscaMarcadorVeiculo(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            return Linhas<fnc_busca_marcador_veiculo>(pTransacao, "SELECT * FROM fnc_busca_marcador_veiculo(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                pPreNota.grupo, pPreNota.empresa, pPreNota.filial, pPreNota.unidade, pDiferenciadorSequencia, pSequencia, pPreNota.veiculo, pPreNota.dtemissao).FirstOrDefault();
        }

        /// <summary>Diferença entre o marcador da pré-nota e o anterior: o marcador não pode ser menor que o anterior.</summary>
        public void calculaDiferenca(Transacao pTransacao, pre_notafiscalsimples pPreNota, fnc_busca_marcador_veiculo pMarcador)
        {
            if (pPreNota.marcador - pMarcador.marcadoranterior < 0)
            {
                throw Erro(String.Format("Marcador {0:0.##} do veículo {1} menor que o marcador anterior {2:0.##}.", pPreNota.marcador, pPreNota.veiculo, pMarcador.marcadoranterior));
            }
        }

        /// <summary>Confere a marcação da bomba de combustível do item: a bomba é da unidade e o seu medidor avança a quantidade abastecida.</summary>
        public void verificaMarcacaoBomba(Transacao pTransacao, pre_notafiscalsimples pPreNota, int? pBombaCombustivel)
        {
            if (!pBombaCombustivel.HasValue)
            {
                return;
            }
            int linhas = Executar(pTransacao, "UPDATE bombacombustivel SET marcador = marcador + @p5 WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND codigo = @p4",
                c => c.ExecuteNonQuery(), pPreNota.grupo, pPreNota.empresa, pPreNota.filial, pPreNota.unidade, pBombaCombustivel, pPreNota.quantidadetotalcombustivel);
            if (linhas == 0)
            {
                throw Erro(String.Format("Bomba de combustível {0} não cadastrada na unidade {1}/{2}/{3}/{4}.", pBombaCombustivel, pPreNota.grupo, pPreNota.empresa, pPreNota.filial, pPreNota.unidade));
            }
        }

        /// <summary>Atualiza o movimento dos pneus montados no veículo: os quilômetros desde o marcador da última atualização de cada pneu.</summary>
        public void atualizaMovimentoPneu(Transacao pTransacao, pre_notafiscalsimples pPreNota, veiculo pVeiculo, int pDiferenciadorSequencia, int pSequencia, pre_notafiscalsimples_item pItem)
        {
            Executar(pTransacao, "UPDATE pneu SET kmrodado = kmrodado + COALESCE(@p1 - marcador, 0), marcador = @p1 WHERE veiculo = @p0 AND (marcador IS NULL OR marcador < @p1)",
                c => c.ExecuteNonQuery(), pVeiculo.placa, pPreNota.marcador);
        }

        /// <summary>Consumo do abastecimento (quilômetros desde o marcador anterior, média e percentual da média de fábrica).</summary>
        public fnc_calcula_notaFiscalsimplesinterna calculaNotaSimplesInterna(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMediaConsumoFabrica, decimal? pMarcador)
        {
            return Linhas<fnc_calcula_notaFiscalsimplesinterna>(pTransacao, "SELECT * FROM fnc_calcula_notaFiscalsimplesinterna(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8::numeric, @p9::numeric, @p10::numeric)",
                pPreNota.grupo, pPreNota.empresa, pPreNota.filial, pPreNota.unidade, pDiferenciadorSequencia, pSequencia, pPreNota.veiculo, pPreNota.dtemissao,
                pPreNota.quantidadetotalcombustivel, pMediaConsumoFabrica, pMarcador).FirstOrDefault();
        }

        /// <summary>Valores da nota devidos ao fornecedor (desconto e valor a pagar da pré-nota, na moeda padrão).</summary>
        public fnc_calcula_notafiscalsimplesexterna calculaNotaSimplesExterna(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMediaConsumoFabrica, decimal? pMarcador)
        {
            decimal valorMoeda = new moeda_cambioRepositorio(pTransacao.getContext()).buscaValorAtualMoedaPadrao();
            return Linhas<fnc_calcula_notafiscalsimplesexterna>(pTransacao, "SELECT * FROM fnc_calcula_notafiscalsimplesexterna(@p0, @p1)", pPreNota.id, valorMoeda).FirstOrDefault();
        }

        /// <summary>Gera a conta a pagar da nota: o valor a pagar ao fornecedor, na conta (reduzido) informada.</summary>
        public void geraContaAPagar(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, int? pReduzido, cadastro_vinculo_parametro pCadastroVinculoParametro, cadastro_vinculo_parametrotipodocumento pCadastroVinculoParametroTipoDocumento, empresa_parametro pEmpresaParametro)
        {
            decimal valorMoeda = new moeda_cambioRepositorio(pTransacao.getContext()).buscaValorAtualMoedaPadrao();
            Executar(pTransacao, "INSERT INTO contapagar (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, fornecedor, numero, dtemissao, dtentrada, condicaopagamento, formapagamento, reduzido, valor) " +
                "SELECT @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10::integer, @p11::integer, @p12::integer, valorapagar FROM fnc_calcula_notafiscalsimplesexterna(@p13, @p14)",
                c => c.ExecuteNonQuery(), pPreNota.grupo, pPreNota.empresa, pPreNota.filial, pPreNota.unidade, pDiferenciadorSequencia, pSequencia, pPreNota.fornecedor, pPreNota.numero,
                pPreNota.dtemissao, pPreNota.dtentrada, pPreNota.condicaopagamento, pPreNota.formapagamento ?? pCadastroVinculoParametroTipoDocumento.formapagamento1, pReduzido, pPreNota.id, valorMoeda);
        }

        /// <summary>Bloqueio da nota cujo marcador é maior que o de uma nota posterior do mesmo veículo.</summary>
        public RetornoBloqueioKm bloqueiaKmMaior(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMarcador)
        {
            var posterior = Linhas<notafiscalsimples>(pTransacao, "SELECT * FROM notafiscalsimples WHERE veiculo = @p0 AND dtemissao > @p1 AND marcador < @p2::numeric ORDER BY dtemissao, marcador LIMIT 1",
                pPreNota.veiculo, pPreNota.dtemissao, pMarcador).FirstOrDefault();
            return new RetornoBloqueioKm
            {
                mensagem = posterior == null ? "" : String.Format("Marcador {0:0.##} maior que o marcador {1:0.##} da nota fiscal simples {2} de {3:dd/MM/yyyy}, posterior a esta.",
                    pMarcador, posterior.marcador, posterior.numero, posterior.dtemissao)
            };
        }

        /// <summary>Recalcula o hodômetro do veículo: o maior marcador das suas notas, esta incluída.</summary>
        public void recalculaHodometro(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            Executar(pTransacao, "UPDATE veiculo SET hodometro = GREATEST(@p1::numeric, (SELECT max(marcador) FROM notafiscalsimples WHERE veiculo = @p0)) WHERE placa = @p0",
                c => c.ExecuteNonQuery(), pPreNota.veiculo, pPreNota.marcador);
        }

        /// <summary>Troca o semáforo da pré-nota (0, como importada, passa a 1 quando a nota é gerada).</summary>
        public void trocaSemaforo(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            Executar(pTransacao, "UPDATE pre_notafiscalsimples SET semaforo = CASE WHEN semaforo = 0 THEN 1 ELSE 0 END WHERE id = @p0", c => c.ExecuteNonQuery(), pPreNota.id);
        }

        /// <summary>Processa a nota gerada: liga a pré-nota à sequência da nota.</summary>
        public void fncProcessaNota(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            Executar(pTransacao, "UPDATE pre_notafiscalsimples SET diferenciadorsequencia = @p1, sequencia = @p2 WHERE id = @p0", c => c.ExecuteNonQuery(), pPreNota.id, pDiferenciadorSequencia, pSequencia);
        }

        /// <summary>Marca a situação de processamento da pré-nota (1 a processar, 2 processada, 3 com erro).</summary>
        public void atualizaProcessada(long pId, int pStatus)
        {
            oContexto.ExecutarComando("UPDATE pre_notafiscalsimples SET status = @p1 WHERE id = @p0", Parametros(pId, pStatus));
        }

        private static NpgsqlParameter[] Parametros(params object[] pValores)
        {
            return pValores.Select((v, i) => new NpgsqlParameter("p" + i, v ?? DBNull.Value)).ToArray();
        }

        /// <summary>
        /// Comando na transação do processamento. Um erro chega ao serviço como InnerException, que é onde o
        /// processamento da pré-nota lê a mensagem que grava como erro dela.
        /// </summary>
        private static T Executar<T>(Transacao pTransacao, string pSql, Func<NpgsqlCommand, T> pAcao, params object[] pValores)
        {
            try
            {
                return pTransacao.getContext().Executar(pSql, pAcao, Parametros(pValores));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        private static List<TR> Linhas<TR>(Transacao pTransacao, string pSql, params object[] pValores) where TR : new()
        {
            return Executar(pTransacao, pSql, c => { using (var r = c.ExecuteReader()) { return Mapeador.Ler<TR>(r); } }, pValores);
        }

        private static Exception Erro(string pMensagem)
        {
            return new Exception(pMensagem, new Exception(pMensagem));
        }
    }
}
