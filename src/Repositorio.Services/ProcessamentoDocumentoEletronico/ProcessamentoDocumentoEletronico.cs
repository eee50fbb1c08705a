using DrateVio.Tools.Helpers;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Mail;
using Repositorio.Services;

namespace Repositorio.Services.ProcessamentoDocumentoEletronico
{
    public partial class ProcessamentoDocumentoEletronico
    {
        private string EventoWindowsLog = "Pelvivio_E";
        private string EventoWindowsFonte = "ServicoDocumentoEletronico";

        private List<ControleEmissao> ControleExecucaoThread = new List<ControleEmissao>();
        private List<ControleEmissao> ControleExecucaoThreadAverbacao = new List<ControleEmissao>();
        private List<ControleEmissao> ControleExecucaoThreadValePedagio = new List<ControleEmissao>();

        private string cUrlWebService;

        public bool bNonStop = true;

        public Maintenance.Pelvivio_E ParametroSistema;
        private DateTime dtHoraCarregamentoParametro;

        private class ControleEmissao
        {
            public string processo { get; set; }
            public string controle { get; set; }
            public DateTime dtexecucao { get; set; }
            public Thread thrd { get; set; }
        }

        private class RetornoProcedimento
        {
            public bool erro { get; set; }
            public string mensagem { get; set; }
        }

        public void ExecutarProcedimento()
        {
            throw new NotImplementedException("issue 8");
        }

        private void PreencherAverbacao(int pGrupo, int pEmpresa, int pFilialDocumento, List<long> pSequencias)
        {
            throw new NotImplementedException("issue 8");
        }

        private bool DesativaControle(ControleEmissao pControle)
        {
            throw new NotImplementedException("issue 8");
        }

        private void RemoveThreadListaAverbacao(LogIncluir plog)
        {
            throw new NotImplementedException("issue 8");
        }

        private void RegistraQtdDeTentativas(bool pErro, Transacao pTransacao, LogIncluir plog, documentoeletronicolote pDocumentoEletronicoLote, documentoeletronicolote_documento pDocumentoEletronicoLoteDocumento = null)
        {
            throw new NotImplementedException("issue 8");
        }

        private void ExecutarProcedimentoAverbacao()
        {

            string cGefu = "";

            try
            {

                while (bNonStop)
                {

                    using (Transacao transacao = new Transacao())
                    {
                        var logIncluir = new LogIncluir(loop: enuCodigoServico.Pelvivio_E, logT: this.EventoWindowsLog, endPointOrigem: this.EventoWindowsFonte, objContext: transacao.getContext());
                        transacao.SetProcedureLog(logIncluir.GravaLog);

                        //verifica queries em execução
                        RemoveThreadListaAverbacao(logIncluir);

                        using (averbacaoseguroRepositorio repAverbacaoseguro = new averbacaoseguroRepositorio(transacao.getContext()))
                        {

                            List<string> lstReprocessar = null;
                            using (averbacaoseguro_listaerroRepositorio repListaErro = new averbacaoseguro_listaerroRepositorio(transacao.getContext()))
                            {
                                lstReprocessar = repListaErro.Get(x => x.servicoreprocessarerro == 1).Select(x => x.codigoerroadministradora).ToList();
                            }

                            // para opção de reprocessamento        
                            int[] situacaoAverbar = new int[] { 1, 3 }; //A-emitir , R-reprocessar
                            if (lstReprocessar.Count() == 0)
                            {
                                // para opção default            
                                situacaoAverbar = new int[] { 1 }; // A-emitir  
                            }

                            DateTime dtInclusaoFiltro = DateTime.Now;
                            dtInclusaoFiltro = dtInclusaoFiltro.AddDays(-(ParametroSistema.DiaAnteriorProcessarDocumento));

                            #region CTe
                            if (ParametroSistema.processarAverbacaoCTe == true)
                            {
                                List<averbacaoseguro> lstAverbarCte = repAverbacaoseguro
                                   .Get(x =>
                                   (
                                      (x.tipodocumento == (int)enumTipoDocumento.CTe)
                                      && (x.dtinc >= dtInclusaoFiltro)
                                      && (x.qtdtentativatransmissao < 3)
                                      && (situacaoAverbar.Contains(x.situacao))
                                   )
                                   )
                                   .Take(5).OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarCte.Count() > 0)
                                {
                                    var groupedAverbarCte = lstAverbarCte.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarCte)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(DesativaControle).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoCTE";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }
                            #endregion
                            #region NFSe
                            if (ParametroSistema.processarAverbacaoNFS == true)
                            {
                                List<averbacaoseguro> lstAverbarNFS = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                           (x.tipodocumento == (int)enumTipoDocumento.NFSe)

                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < 3)
                                           && (situacaoAverbar.Contains(x.situacao))

                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarNFS.Count() > 0)
                                {
                                    var groupedAverbarNFS = lstAverbarNFS.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarNFS)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(DesativaControle).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoNFS";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                            #region MDFe
                            if (ParametroSistema.processarAverbacaoMDFe == true)
                            {
                                List<averbacaoseguro> lstAverbarMDF = repAverbacaoseguro
                                    .Get(x => x.tipodocumento == (int)enumTipoDocumento.MDFe
                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < 3) && (situacaoAverbar.Contains(x.situacao)))
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarMDF.Count() > 0)
                                {
                                    var groupedAverbarMDF = lstAverbarMDF.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento , Element = y });
                                    
                                    foreach (var item in groupedAverbarMDF)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(DesativaControle).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoMDFe";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }
                            #endregion
                            #region Coleta

                            if (ParametroSistema.processarAverbacaoColeta == true)
                            {
                                List<averbacaoseguro> lstAverbarCOL = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                           (x.tipodocumento == (int)enumTipoDocumento.Coleta)

                                           && (x.dtinc >= dtInclusaoFiltro)
                                           && (x.qtdtentativatransmissao < 3)
                                           && (situacaoAverbar.Contains(x.situacao))

                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarCOL.Count() > 0)
                                {
                                    var groupedAverbarCOL = lstAverbarCOL.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarCOL)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(DesativaControle).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoColeta";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                            #region Recibo

                            if (ParametroSistema.processarAverbacaoRecibo == true)
                            {
                                List<averbacaoseguro> lstAverbarRecibo = repAverbacaoseguro
                                    .Get(x =>
                                    (
                                        (x.tipodocumento == (int)enumTipoDocumento.Recibo)

                                        && (x.dtinc >= dtInclusaoFiltro)
                                        && (x.qtdtentativatransmissao < 3)
                                        && (situacaoAverbar.Contains(x.situacao))
                                    )
                                    )
                                    .OrderBy(x => x.sequencia).ToList();

                                if (lstAverbarRecibo.Count() > 0)
                                {
                                    var groupedAverbarRecibo = lstAverbarRecibo.GroupBy(x => new { x.grupo, x.empresa, x.filialdocumento }).Select(y => new { y.Key.grupo, y.Key.empresa, y.Key.filialdocumento, Element = y });
                                    foreach (var item in groupedAverbarRecibo)
                                    {
                                        cGefu = String.Format("{0}.{1}.{2}", item.grupo, item.empresa, item.filialdocumento);
                                        if (ControleExecucaoThreadAverbacao.Where(DesativaControle).FirstOrDefault() == null)
                                        {
                                            var controle = new ControleEmissao();
                                            controle.processo = "AverbacaoRecibo";
                                            controle.controle = cGefu;
                                            controle.dtexecucao = DateTime.Now;
                                            controle.thrd = new Thread(delegate ()
                                            {
                                                PreencherAverbacao(item.grupo, item.empresa, item.filialdocumento, item.Element.Select(x => x.sequencia).ToList());
                                            });
                                            controle.thrd.Start();
                                            ControleExecucaoThreadAverbacao.Add(controle);
                                            logIncluir.GravarLog(enuTipoLog.Debug, "ControleExecucaoThreadAverbacao", controle.processo, controle.controle, null, null, null, null, null, null, null, null, "ADICIONADO");
                                        }
                                    }
                                }
                            }

                            #endregion
                        }
                    }

                    if (ParametroSistema.processarAverbacaoCTe == false && ParametroSistema.processarAverbacaoNFS == false && ParametroSistema.processarAverbacaoMDFe == false && ParametroSistema.processarAverbacaoColeta == false && ParametroSistema.processarAverbacaoRecibo == false)
                    {
                        break;
                    }

                    if (this.bNonStop == true)
                    {
                        Thread.Sleep(BuscaTempoPadrao(ParametroSistema.TempoPadraoAverbacao));
                    }

                }

                if (this.bNonStop == false)
                {
                    RemoveThreadListaAverbacao(null);
                }

            }
            catch (Exception ex)
            {
                EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, null, EventLogEntryType.Error, ex);
            }

        }
    }
}
