using System;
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
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Processa a pré-nota: gera a nota fiscal simples e o que depende dela.</summary>
        public void fncProcessaNotaSimples(pre_notafiscalsimples pPreNota, ediprogramacao pEdiProgramacao)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Bloqueio da contabilidade no período da pré-nota.</summary>
        public ValidacaoContabilidadePeriodoAuxiliar verificaBloqueioContabilidade(Transacao pTransacao, pre_notafiscalsimples pPreNota)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Preenche na pré-nota o cavalo ligado ao veículo.</summary>
        public void buscaCavalo(Transacao pTransacao, pre_notafiscalsimples pPreNota)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Marcador (hodômetro) anterior do veículo.</summary>
        public fnc_busca_marcador_veiculo buscaMarcadorVeiculo(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Diferença entre o marcador da pré-nota e o anterior.</summary>
        public void calculaDiferenca(Transacao pTransacao, pre_notafiscalsimples pPreNota, fnc_busca_marcador_veiculo pMarcador)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Confere a marcação da bomba de combustível do item.</summary>
        public void verificaMarcacaoBomba(Transacao pTransacao, pre_notafiscalsimples pPreNota, int? pBombaCombustivel)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Atualiza o movimento dos pneus do veículo.</summary>
        public void atualizaMovimentoPneu(Transacao pTransacao, pre_notafiscalsimples pPreNota, veiculo pVeiculo, int pDiferenciadorSequencia, int pSequencia, pre_notafiscalsimples_item pItem)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Valores da nota simples de abastecimento interno.</summary>
        public fnc_calcula_notaFiscalsimplesinterna calculaNotaSimplesInterna(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMediaConsumoFabrica, decimal? pMarcador)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Valores da nota simples de abastecimento externo.</summary>
        public fnc_calcula_notafiscalsimplesexterna calculaNotaSimplesExterna(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMediaConsumoFabrica, decimal? pMarcador)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Gera a conta a pagar da nota.</summary>
        public void geraContaAPagar(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, int? pReduzido, cadastro_vinculo_parametro pCadastroVinculoParametro, cadastro_vinculo_parametrotipodocumento pCadastroVinculoParametroTipoDocumento, empresa_parametro pEmpresaParametro)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Bloqueio da nota cujo marcador é maior que o permitido.</summary>
        public RetornoBloqueioKm bloqueiaKmMaior(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia, decimal? pMarcador)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Recalcula o hodômetro do veículo.</summary>
        public void recalculaHodometro(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Troca o semáforo da nota.</summary>
        public void trocaSemaforo(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Processa a nota gerada.</summary>
        public void fncProcessaNota(Transacao pTransacao, pre_notafiscalsimples pPreNota, int pDiferenciadorSequencia, int pSequencia)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Marca a situação de processamento da pré-nota.</summary>
        public void atualizaProcessada(long pId, int pStatus)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
