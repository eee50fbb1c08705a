using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Repositorios;
using Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples;

namespace Repositorio.Services.PelvivioImportEdi
{
    /// <summary>
    /// Condutor da importação EDI: para cada agenda (ediprogramacao) do tipo de importação, cada arquivo da pasta de origem passa por
    /// executeImport; OnComplete registra o log, o intercâmbio processado e move o arquivo; depois executeProcessing.
    /// </summary>
    public abstract class IImport
    {
        public abstract IList<EdiProgramacao_Log> executeImport(FileInfo file, ediprogramacao agenda);

        public abstract void executeProcessing(ediprogramacao ediProgramacao);

        /// <summary>
        /// Fim da importação de um arquivo: grava as linhas do log em ediprogramacao_log, registra em ediprocessado a identificação
        /// do intercâmbio do arquivo (se ainda não está lá) e move o arquivo para a pasta de destino da agenda.
        /// </summary>
        protected void OnComplete(FileInfo file, ediprogramacao agenda, IList<EdiProgramacao_Log> logs)
        {
            GravarLog(logs);
            Edi leitor = agenda.codigoedi == 2000 ? new edi2000() : agenda.codigoedi == 2010 ? (Edi)new edi2010() : null;
            string identificacao = null;
            if (leitor != null)
            {
                using (var arquivo = new StreamReader(file.FullName))
                {
                    identificacao = leitor.retornoIdentificacaoIntercambio(arquivo);
                }
            }
            if (identificacao != null)
            {
                using (var processados = new ediprocessadoRepositorio((ProcedureLog)null))
                {
                    if (!processados.ediImportado(identificacao))
                    {
                        processados.Adicionar(new ediprocessado { identificacao = identificacao });
                        processados.SaveAll();
                    }
                }
            }

            Directory.CreateDirectory(agenda.diretoriodestino);
            string destino = Path.Combine(agenda.diretoriodestino, file.Name);
            if (File.Exists(destino))
            {
                File.Delete(destino);
            }
            File.Move(file.FullName, destino);
        }

        /// <summary>
        /// Uma execução da importação: as agendas ativas de abastecimento e pedágio (tipoimportacao 3 e 4, as do ImportaCTF), cada arquivo
        /// da pasta de origem e depois o processamento. Um erro na agenda fica no log dela e a execução segue para a próxima.
        /// </summary>
        public void Importar()
        {
            List<ediprogramacao> agendas;
            using (var programacao = new ediprogramacaoRepositorio((ProcedureLog)null))
            {
                agendas = programacao.Get(x => x.ativoinativo == 1 && (new[] { 3, 4 }).Contains(x.tipoimportacao)).ToList();
            }
            foreach (var agenda in agendas)
            {
                try
                {
                    foreach (var arquivo in new DirectoryInfo(agenda.diretorioorigemimportacao).GetFiles("*.*").OrderBy(x => x.Name))
                    {
                        executeImport(arquivo, agenda);
                    }
                    executeProcessing(agenda);
                }
                catch (Exception ex)
                {
                    GravarLog(new[] { new EdiProgramacao_Log(agenda.sequencia, "Erro na importação: " + ex.Message) });
                }
            }
        }

        private static void GravarLog(IList<EdiProgramacao_Log> pLogs)
        {
            using (var logRepositorio = new ediprogramacao_logRepositorio((ProcedureLog)null))
            {
                foreach (var linha in pLogs)
                {
                    logRepositorio.Adicionar(new ediprogramacao_log { id = logRepositorio.NextVal("ediprogramacao_log_seq"), sequencia = linha.sequencia, mensagem = linha.mensagem });
                }
                logRepositorio.SaveAll();
            }
        }
    }
}
