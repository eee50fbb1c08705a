/*
 * Reads EDI files with a parser chosen by the schedule's EDI code, checks each record against
 * unit, company and document-type parameters, and stores it as a pre-note with one item, with
 * status 1 when every check passed or 3 when one failed. executeProcessing then takes every
 * status-1 pre-note in creation order, and processaNotaSimples turns each into a final note with
 * items. It uses two transactions: one for the pre-note side and one for the note rows. Both are
 * committed only after every step passes. Failures go through gravarLogRetorno, which stores the
 * message under the pre-note id and sets status 3, so executeProcessing does not pick that
 * pre-note up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios;
using Repositorio.Entidades.Funcoes;
using Repositorio.Entidades.Repositorios;
using Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples;
using Repositorio.Services.Maintenance;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;
using System.IO;
using static DrateVio.Tools.Helpers.ConvertEx;
using Repositorio.Services.PelvivioImportEdi;
using ediprogramacaoRepositorio = Repositorio.DAL.Repositorios.ediprogramacaoRepositorio;

namespace Repositorio.Services.PelvivioImportaNotaFiscalSimples
{
    using Maintenance;

    /// <summary>
    /// Derives from IImport, overriding executeImport and executeProcessing and calling the
    /// inherited OnComplete after an import finishes without an exception.
    /// </summary>
    public class PelvivioImportaNotaFiscalSimples : IImport
    {
        /// <summary>
        /// Static field initializers run before instance initializers, so the event log and source
        /// names are already set when this object and the default log below are built.
        /// </summary>
        public Maintenance.PelvivioImportaNotaFiscalSimples ParametroSistema = new Maintenance.PelvivioImportaNotaFiscalSimples(EventoWindowsLog, EventoWindowsFonte);
        public static string tipoImportacao = "CTF";
        /// <summary>
        /// Default log used by the parameterless constructor; the other constructor replaces it
        /// with the caller's instance.
        /// </summary>
        private LogIncluir log = new LogIncluir(enuCodigoServico.PelvivioImportaNotaFiscalSImples, EventoWindowsLog, EventoWindowsFonte, null);
        private static string EventoWindowsLog = "PelvivioImportaNotaFiscalSimples";
        private static string EventoWindowsFonte = "ImportaNota";
        public PelvivioImportaNotaFiscalSimples(LogIncluir log)
        {
            this.log = log;
        }

        public PelvivioImportaNotaFiscalSimples()
        {
        }

        /// <summary>
        /// For every active schedule of import type 3 or 4, copies each file in its source
        /// directory to the backup directory when one is configured, and makes sure the destination
        /// directory exists. The files are not parsed or moved here.
        /// </summary>
        public void ImportaCTF()
        {
            var transacao = new Transacao(log.GravaLog);
            var programacao = new ediprogramacaoRepositorio(transacao.getContext());
            // Only schedules with ativoinativo 1 and tipoimportacao 3 or 4 are handled; ToList
            // below materializes them before any file work starts.
            var agendas = programacao.Get(x => x.ativoinativo == 1 && (new[] { 3, 4 }).Contains(x.tipoimportacao));
            foreach (var ediProgramacao in agendas.ToList())
            {
                try
                {
                    // Each schedule has its own try, so a missing source directory or an
                    // unreadable file logs an error and the loop goes on to the next schedule.
                    var arquivos = new DirectoryInfo(ediProgramacao.diretorioorigemimportacao);
                    foreach (var arq in arquivos.GetFiles("*.*"))
                    {
                        var pathArquivo = Path.Combine(ediProgramacao.diretorioorigemimportacao, arq.Name);
                        // An empty or null backup path skips the copy, and the backup folder is
                        // created on first use.
                        if (!string.IsNullOrEmpty(ediProgramacao.diretoriobackup))
                        {
                            if (!Directory.Exists(ediProgramacao.diretoriobackup))
                            {
                                Directory.CreateDirectory(ediProgramacao.diretoriobackup);
                            }

                            var pathArquivoBackup = Path.Combine(ediProgramacao.diretoriobackup, arq.Name);
                            // The overwrite flag replaces a backup with the same name, so
                            // re-running over the same files does not throw.
                            File.Copy(pathArquivo, pathArquivoBackup, true);
                        }
                        // Opens the file and closes it at once; an I/O failure here throws into
                        // the catch for this schedule.
                        var arquivo = new StreamReader(pathArquivo);
                        arquivo.Close();
                        if (!Directory.Exists(ediProgramacao.diretoriodestino))
                        {
                            Directory.CreateDirectory(ediProgramacao.diretoriodestino);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.GravarLog(enuTipoLog.Error, ToString() + ".VerificarNotaPendente", ex);
                    transacao.Dispose();
                }
            }

            transacao.Dispose();
        }


        /// <summary>
        /// Parses one EDI file for a schedule and writes one pre-note and one pre-note item for
        /// each record not imported before. It returns the schedule log messages for skipped files
        /// and notes. Each pre-note is saved as soon as it is built, so records handled before an
        /// exception stay stored.
        /// </summary>
        public override IList<EdiProgramacao_Log> executeImport(FileInfo file,
            Repositorio.Entidades.Repositorios.ediprogramacao agenda)
        {
            // Fallback quantity used when a record carries no positive fuel quantity, for both the
            // pre-note total and its item.
            var quantidadeTemplate = 1;

            Transacao transacaoImport = new Transacao(log.GravaLog);
            var preErroPU = new pre_notafiscalsimples_erroRepositorio(transacaoImport.getContext());
            var logEdi = new List<EdiProgramacao_Log>();
            var prenotaRepositorio = new pre_notafiscalsimplesRepositorio(transacaoImport.getContext());
            var jaImportado = false;
            string indentificacao = "";
            StreamReader arquivo = null;
            try
            {
                Edi arq = null;
                // Only EDI codes 2000 and 2010 select a parser; any exception raised inside this
                // try is logged and the messages gathered so far are returned without calling
                // OnComplete.
                if (agenda.codigoedi == 2000)
                    arq = new edi2000();
                else if (agenda.codigoedi == 2010)
                    arq = new edi2010();
                arquivo = new StreamReader(Path.Combine(file.DirectoryName, file.Name));
                // The parser reads the interchange identification from the open reader before
                // trataArquivo reads the records from the same reader below.
                indentificacao = arq.retornoIdentificacaoIntercambio(arquivo);
                // A file whose identification was already processed is only logged and none of its
                // records are read; a null identification skips this check.
                if (
                    indentificacao != null &&
                    new ediprocessadoRepositorio(transacaoImport.getContext())
                        .ediImportado(indentificacao))
                {
                    logEdi.Add(new EdiProgramacao_Log(agenda.sequencia,
                        "Arquivo: " + file.Name + " já importado"));
                    jaImportado = true;
                }

                if (!jaImportado)
                {
                    // Status 1 marks a pre-note ready for executeProcessing, and 3 marks one held
                    // back by a failed check.
                    var statusNota = 1;
                    // Unit parameters are keyed by group, company, branch, unit and document type
                    // 30, the type every pre-note gets below.
                    var unidadeParametro = new unidade_parametroRepositorio(transacaoImport.getContext()).Find(new object[]
                    {
                        agenda.grupo, agenda.empresa,
                        agenda.filial, agenda.unidade, 30
                    });
                    if (unidadeParametro == null)
                    {
                        // File-level errors take a fresh value from the pre-note sequence as their
                        // id, so they are not tied to any pre-note created later.
                        preErroPU.insereErro(
                            "Parametros da unidade não definido para a GEFU: " + agenda.grupo + "/" + agenda.empresa +
                            "/" +
                            agenda.filial + "/" + agenda.unidade, prenotaRepositorio.NextVal("pre_notafiscalsimples_seq").ToInt(),
                            1, 99);
                        statusNota = 03;
                    }

                    var empresaParam = new empresa_parametroRepositorio(transacaoImport.getContext()).Find(new object[]
                        {agenda.grupo, agenda.empresa, 30});
                    if (empresaParam == null)
                    {
                        preErroPU.insereErro(
                            "Parametros da empresa não informados para o GE: " + agenda.grupo + "/" + agenda.empresa,
                            prenotaRepositorio.NextVal("pre_notafiscalsimples_seq").ToInt(), 1, 99);
                        statusNota = 03;
                    }

                    // Document-type parameters are looked up for the schedule's own CNPJ/CPF code,
                    // with the constants 2 and 30 as the rest of the key.
                    var parametroCadVinc = new cadastro_vinculo_parametrotipodocumentoRepositorio(
                        transacaoImport.getContext()).Find(new object[]
                        {
                            agenda.grupo, agenda.empresa, agenda.cnpjcpfcodigo, 2, 30
                        });

                    if (parametroCadVinc == null)
                    {
                        preErroPU.insereErro(
                            "Parametros por tipo de documento não definidos para o CNPJ: " +
                            agenda.cnpjcpfcodigo, prenotaRepositorio.NextVal("pre_notafiscalsimples_seq").ToInt(),
                            1, 99);
                        statusNota = 03;
                    }

                    // Keeps the file-level status so each record starts from it. For example, when
                    // the unit parameters are missing statusArquivo is 3, and every note of the
                    // file is saved with status 3 even if its own checks pass.
                    var statusArquivo = statusNota;
                    foreach (var preNota in arq.trataArquivo(arquivo).ToList())
                    {
                        statusNota = statusArquivo;
                        // For type 4 schedules the schedule's CNPJ/CPF code stands in for the
                        // record's supplier in the duplicate check by number, emission date and
                        // vehicle. Duplicates only add a log line in the else branch.
                        if (!prenotaRepositorio.verificaNotaImportada((agenda.tipoimportacao == 4?agenda.cnpjcpfcodigo:preNota.fornecedor), preNota.numero,preNota.dtemissao, preNota.veiculo))
                        {
                            // This value becomes the pre-note id and is also the id under which
                            // this record's errors are stored, so both share one key.
                            var sequencia = prenotaRepositorio.NextVal("pre_notafiscalsimples_seq").ToInt();
                            var preNotaItem = new pre_notafiscalsimples_itemRepositorio(transacaoImport.getContext());
                            var itemPreNota = new pre_notafiscalsimples_item();
                            var tipoVeiculoCentrocustoRepositorio =
                                new tipoveiculo_centrocustoRepositorio(transacaoImport.getContext());
                            var manifestoRepositorio = new manifestoRepositorio(transacaoImport.getContext());
                            var veiculoMotoristaRepositorio = new veiculo_motoristaRepositorio(transacaoImport.getContext());
                            var produtoFornecedorRepositorio = new produto_clifor_fornecedorRepositorio(transacaoImport.getContext());
                            tipoveiculo_centrocusto tipoVeiculoCentrocusto = null;
                            produto produto = null;
                            var notaFiscalEntradaRepositorio =
                                new notafiscalentradaRepositorio(transacaoImport.getContext());
                            // The company's duplicate setting is read for every record;
                            // FirstOrDefault gives the default value when no configuration row
                            // exists, which enables neither check below.
                            var chequeDuplicidade = new empresa_configuracaoRepositorio(transacaoImport.getContext()).Get(x =>
                                x.grupo == agenda.grupo &&
                                x.empresa == agenda.empresa).Select(x => x.checarduplicidadenotafiscalentrada)
                                .FirstOrDefault();
                            var permiteImportarNotaComNumeroPadrao = true;

                            // Setting 2 compares supplier, number and emission date against
                            // regular entry notes, and setting 3 compares only supplier and
                            // number; a match marks this record with status 3.
                            if (chequeDuplicidade == 2)
                                permiteImportarNotaComNumeroPadrao = notaFiscalEntradaRepositorio
                                    .checarDuplicidadeNotaSimples(agenda.grupo, agenda.empresa,
                                        agenda.tipoimportacao == 4 ? agenda.cnpjcpfcodigo : preNota.fornecedor, 
                                        (int) preNota.numero, preNota.dtemissao);
                            else if (chequeDuplicidade == 3)
                                permiteImportarNotaComNumeroPadrao = notaFiscalEntradaRepositorio
                                    .checarDuplicidadeNotaSimples(agenda.grupo, agenda.empresa,
                                        agenda.tipoimportacao == 4 ? agenda.cnpjcpfcodigo : preNota.fornecedor, 
                                        (int) preNota.numero);
                            if (!permiteImportarNotaComNumeroPadrao)
                            {
                                preErroPU.insereErro(
                                    "Nota fiscal de entrada simplificada do Fornecedor: " + (agenda.tipoimportacao == 4?agenda.cnpjcpfcodigo:preNota.fornecedor) + 
                                    " e Número: " + preNota.numero + " já cadastrada em nota fiscal de entrada normal.", sequencia, 1, 99);
                                statusNota = 03;
                            }

                            // Type 3 schedules need the supplier present in the record and found
                            // in the registry under its trimmed code.
                            if (agenda.tipoimportacao == 3)
                            {
                                if (preNota.fornecedor == null)
                                {
                                    preErroPU.insereErro("Fornecedor não localizado no arquivo ", sequencia, 1, 99);
                                    statusNota = 03;
                                }
                                else if (new cadastroRepositorio(transacaoImport.getContext())
                                             .Find(new object[] {preNota.fornecedor.Trim()}) == null)
                                {
                                    preErroPU.insereErro(
                                        "Fornecedor: " + preNota.fornecedor + " não cadastrado ", sequencia,
                                        1, 99);
                                    statusNota = 03;
                                }
                            }

                            
                            // Payment condition and the sequence differentiator come from the unit
                            // parameters; when they are missing these fields keep what the parser
                            // set.
                            if (unidadeParametro != null)
                            {
                                preNota.condicaopagamento = unidadeParametro.condicaopagamento;
                                preNota.diferenciadorsequencia = unidadeParametro.diferenciadornumeropadrao;
                            }


                            if (parametroCadVinc != null)
                            {
                                
                                preNota.formapagamento = parametroCadVinc.formapagamento1;              
                                // For type 4 the item takes its product, groups, base and account
                                // code from the toll defaults of the document-type parameters;
                                // type 3 looks up the product further below instead.
                                if (agenda.tipoimportacao == 4)
                                {
                                    itemPreNota.produto = parametroCadVinc.produtopadraoimportacaopedagio;
                                    itemPreNota.grupoproduto = parametroCadVinc.grupoprodutopadraoimportacaopedagio;
                                    itemPreNota.subgrupoproduto = parametroCadVinc.subgrupoprodutopadraoimportacaopedagio;
                                    itemPreNota.basepara = parametroCadVinc.baseparaimportacaopedagio;
                                    itemPreNota.reduzido = parametroCadVinc.reduzidoimportacaopedagio;
                                }
                            }

                            var veiculo = new veiculoRepositorio(transacaoImport.getContext()).Find(new object[]
                                {preNota.veiculo});

                            // A missing supplier is an error only for schedule types other than 3
                            // and 4. When this branch fires the vehicle data below is not copied,
                            // even if the vehicle exists.
                            if (preNota.fornecedor == null && agenda.tipoimportacao != 3 && agenda.tipoimportacao != 4)
                            {
                                preErroPU.insereErro("Fornecedor não localizado no arquivo ", sequencia, 1, 99);
                                statusNota = 03;
                            }
                            else if (veiculo != null)
                            {
                               // The cost-centre mapping matches the vehicle type and the company,
                               // branch and unit where the vehicle is placed; it stays null when
                               // nothing matches.
                               tipoVeiculoCentrocusto = tipoVeiculoCentrocustoRepositorio.Get(x =>
                                        x.tipoveiculo == veiculo.tipoveiculo &&
                                        x.empresalocado == veiculo.empresalocado &&
                                        x.filiallocado == veiculo.filiallocado &&
                                        x.unidadelocado == veiculo.unidadelocado).FirstOrDefault();

                                var motorista = "";

                                // buscarmotorista 1 reads the driver from the vehicle-driver link,
                                // 2 from a manifest on the emission date, and any other value or
                                // missing company parameters leave the driver empty.
                                if (empresaParam != null)
                                {
                                    if (empresaParam.buscarmotorista == 1)
                                    {
                                        motorista = veiculoMotoristaRepositorio.buscaMotorista(transacaoImport,agenda.grupo, agenda.empresa,
                                            preNota.veiculo);
                                    }
                                    else if (empresaParam.buscarmotorista == 2)
                                        motorista = manifestoRepositorio.buscarMotorista(agenda.grupo,
                                            agenda.empresa, preNota.veiculo, preNota.dtemissao);
                                }

                                preNota.motorista = motorista;
                                preNota.tipofrota = veiculo.tipofrota;
                                preNota.empresalocado = veiculo.empresalocado;
                                preNota.filiallocado = veiculo.filiallocado;
                                preNota.unidadelocado = veiculo.unidadelocado;
                                preNota.cnpjcpfcodigoveiculo = veiculo.proprietario;
                                preNota.filialproprietaria = veiculo.filial;
                            }

                           var centroCusto =
                                (int?) null;

                           // utilizarcentrocustoedictf 2 takes the vehicle's cost centre, 3 the
                           // vehicle-type mapping's, and any other value the document-type toll
                           // default. Without company parameters it stays null. For example, with
                           // setting 3 and no vehicle found the result is null.
                           if (empresaParam != null)
                           {
                               if (empresaParam.utilizarcentrocustoedictf == 2)
                                   centroCusto = veiculo?.centrocusto;
                               else if (empresaParam.utilizarcentrocustoedictf == 3)
                                   centroCusto = tipoVeiculoCentrocusto?.centrocusto;
                               else
                                   centroCusto = parametroCadVinc?.centrocustoimportacaopedagio;
                           }
                            
                            if (agenda.tipoimportacao == 4)
                            {

                                if (parametroCadVinc != null)
                                {
                                    // The default toll product is converted to text only to test
                                    // for emptiness; when set, the product's fuel type goes to the
                                    // item, or 0 when the product is not found.
                                    if (!string.IsNullOrEmpty(Convert.ToString(parametroCadVinc.produtopadraoimportacaopedagio)))
                                    {
                                        produto = new produtoRepositorio(transacaoImport.getContext()).Find(new object[]
                                            {agenda.grupo, agenda.empresa, parametroCadVinc.produtopadraoimportacaopedagio});
                                        itemPreNota.tipocombustivel = produto != null ? produto.tipocombustivel : 0;
                                    }
                                    else
                                    {
                                        preErroPU.insereErro("Produto padrão da importação de pedágio não informado", sequencia, 1,99);
                                        statusNota = 03;
                                    }
                                }
                            }

                            else if (agenda.tipoimportacao == 3)
                            {
                                // Type 3 maps the record's fuel type to a product registered for
                                // the schedule's supplier code, then copies the product's groups,
                                // account code and base into the item.
                                itemPreNota.produto = produtoFornecedorRepositorio.buscaProdutoPorProdutoOrigem(agenda.grupo,agenda.empresa,preNota.tipocombustivel,agenda.cnpjcpfcodigo);                               

                                if (itemPreNota.produto != null)
                                {
                                    var produtoCompletoNota = new produto_agrupamentoRepositorio(transacaoImport.getContext())
                                        .buscaDadosProduto(agenda.grupo,agenda.empresa,itemPreNota.produto);

                                    if (produtoCompletoNota != null)
                                    {
                                        itemPreNota.grupoproduto = produtoCompletoNota.grupoproduto;
                                        itemPreNota.subgrupoproduto = produtoCompletoNota.subgruproduto;
                                        itemPreNota.reduzido = produtoCompletoNota.reduzido;
                                        // The product's own cost centre is used only when no cost
                                        // centre came from the company setting; for example, a
                                        // null centroCusto with a product centre of 40 gives 40.
                                        itemPreNota.centrocusto = !centroCusto.HasValue
                                            ? produtoCompletoNota.centrocusto
                                            : centroCusto;
                                        itemPreNota.basepara = produtoCompletoNota.basepara;
                                    }
                                }
                                else
                                {
                                    preErroPU.insereErro("Produto padrão da importação não informado",
                                        sequencia, 1, 99);
                                    statusNota = 03;
                                }
                            }
                            
                            // These assignments run whether or not checks failed, so status-3
                            // pre-notes are stored with the same fields as ready ones.
                            preNota.grupo = agenda.grupo;
                            preNota.empresa = agenda.empresa;
                            preNota.filial = agenda.filial;
                            preNota.unidade = agenda.unidade;
                            preNota.id = sequencia;
                            // Formatting and parsing the current time drops the fraction of a
                            // second; the entry date below keeps only the day.
                            preNota.dtinc = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            preNota.tipodocumento = 30;
                            preNota.codigousuario = agenda.usuarioimportacao;
                            preNota.usuarioemissor = agenda.usuarioimportacao;
                            preNota.semaforo = 0;
                            // A record without a supplier falls back to the schedule's CNPJ/CPF
                            // code, which is how type 3 and 4 records without one still get a
                            // supplier.
                            preNota.fornecedor =
                                preNota.fornecedor != null ? preNota.fornecedor.Trim() : agenda.cnpjcpfcodigo;
                            preNota.dtentrada = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                            preNota.valorapagar = preNota.valortotal;
                            preNota.moedautilizada = 1;
                            preNota.valordesconto = 0;
                            preNota.status = statusNota;
                            // A quantity of 0 or less becomes 1; for example 0 gives 1 and 35.5
                            // stays 35.5.
                            preNota.quantidadetotalcombustivel = (preNota.quantidadetotalcombustivel > 0)?preNota.quantidadetotalcombustivel: quantidadeTemplate;
                            // The pre-note is saved before the item, and the item points to it
                            // through idnota set from the same sequence value.
                            prenotaRepositorio.Adicionar(preNota);
                            prenotaRepositorio.SaveAll();
                            itemPreNota.grupo = preNota.grupo;
                            itemPreNota.empresa = preNota.empresa;
                            itemPreNota.filial = preNota.filial;
                            itemPreNota.unidade = preNota.unidade;
                            itemPreNota.diferenciadorsequencia =
                                preNota.diferenciadorsequencia;
                            // Each pre-note gets exactly one item, numbered 1.
                            itemPreNota.sequenciaitem = 1;
                            itemPreNota.dtinc = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            itemPreNota.idnota = preNota.id;
                            // The item keeps the product's cost centre from the type 3 branch only
                            // when no company-driven cost centre was found.
                            itemPreNota.centrocusto = centroCusto ?? itemPreNota.centrocusto;
                            itemPreNota.complementodescricaoproduto = preNota.complementodescricaoproduto;
                            itemPreNota.quantidade = (preNota.quantidadetotalcombustivel > 0)?preNota.quantidadetotalcombustivel: quantidadeTemplate;
                            // A unit price of 0 is replaced by the total; for example total 120
                            // with unit price 0 and quantity 0 gives quantity 1 and unit price
                            // 120.
                            itemPreNota.valorunitario = preNota.valorunitario == 0 ? preNota.valortotal : preNota.valorunitario;
                            itemPreNota.valortotal = preNota.valortotal;
                            itemPreNota.valordesconto=0;

                            preNotaItem.Adicionar(itemPreNota);
                            preNotaItem.SaveAll();
                        }
                        else
                        {
                            // The supplier shown in this message is always the schedule's code,
                            // even for schedule types whose duplicate check used the record's
                            // supplier.
                            logEdi.Add(new EdiProgramacao_Log(agenda.sequencia,
                                "Nota número: " + preNota.numero + " Fornecedor: " + agenda.cnpjcpfcodigo + " Placa :" + preNota.veiculo+ " Data de emissão" + preNota.dtemissao +" já importada"));
                        }
                    }
                }

                arquivo.Close();
            }
            catch (Exception e)
            {
                log.GravarLog(enuTipoLog.Error, ToString() + ".executeImport", e);
                return logEdi;
            }
            finally
            {
                arquivo?.Close();
            }

            // Reached only when no exception escaped the try; the catch above returns earlier and
            // skips this call.
            OnComplete(file, agenda, logEdi);
            return logEdi;
        }

        
        /// <summary>
        /// Picks every pre-note with status 1 in order of creation time and processes each one by
        /// itself; an exception from one is logged and the loop moves on to the next.
        /// </summary>
        public override void executeProcessing(ediprogramacao ediProgramacao)
        {
            // This repository is built from the log callback instead of a transaction context, so
            // the list is read outside the per-note transactions.
            var notas = new pre_notafiscalsimplesRepositorio(log.GravaLog).Get(x => x.status == 1).OrderBy(x => x.dtinc).ToList();
            foreach (var preNota in notas)
            {
                try
                {     
                    processaNotaSimples(preNota, ediProgramacao);
                        
                }
                catch (Exception e)
                {
                    log.GravarLog(enuTipoLog.Error, ToString() + ".ExecuteProcessing", e);
                }
            }
        }

        /// <summary>
        /// Turns one pre-note into a final note and its items. It opens a transaction for
        /// pre-note-side work and another for the note rows. Every failure path writes the reason
        /// through gravarLogRetorno and rolls back both before returning. The pre-note is marked
        /// processed (2) and both transactions are committed only at the end.
        /// </summary>
        public void processaNotaSimples(pre_notafiscalsimples prenota, ediprogramacao ediProgramacao)
        {
            var semPendencia = false;
            // transacao covers errors, vehicle, payable and pre-note updates, while transacaoNota
            // covers inserting and updating the final note and its items.
            var transacao = new Transacao(log.GravaLog);
            var transacaoNota = new Transacao(log.GravaLog);
            var prenotaRepositorio = new pre_notafiscalsimplesRepositorio(transacao.getContext());
            var listaLogs = new List<string>();
            try
            {
                
                semPendencia = false;
                var preNotaErroRepositorio = new pre_notafiscalsimples_erroRepositorio(transacao.getContext());
                transacao.Begin();
                // Errors from an earlier attempt are deleted inside the transaction first, so a
                // rollback also restores them.
                preNotaErroRepositorio.excluiErro(prenota.id);

                var veiculo = new veiculoRepositorio(transacao.getContext()).Find(new object[] {prenota.veiculo});
                if (veiculo == null)
                {
                    listaLogs.Add("Veículo não cadastrado. ");
                }

                var empresaParametro = new empresa_parametroRepositorio(transacao.getContext()).Find(new object[]
                    {prenota.grupo, prenota.empresa, prenota.tipodocumento});

                if (empresaParametro == null)
                {
                    listaLogs.Add("Parâmetros da empresa não definidos. ");
                }

                var unidadeParametro = new unidade_parametroRepositorio(transacao.getContext()).Find(new object[]
                {
                    prenota.grupo, prenota.empresa,
                    prenota.filial, prenota.unidade, prenota.tipodocumento
                });
                if (unidadeParametro == null)
                {
                    listaLogs.Add("Parâmetros da unidade não definidos. ");
                }
                
                // Two parameter sets are loaded under the schedule's CNPJ/CPF code: the
                // document-type one with constants 2 and 30, and the general one with 2. Each has
                // its own missing-data message, both worded the same.
                var paramLoteNota = new cadastro_vinculo_parametrotipodocumentoRepositorio(
                    transacao.getContext()).Find(new object[]
                    {
                        prenota.grupo, prenota.empresa, ediProgramacao.cnpjcpfcodigo, 2, 30
                    });
                if (paramLoteNota == null)
                {
                    listaLogs.Add("Parâmetros do cadastro por tipo de documento não definidos. ");
                }

                var parametroCadVinc = new cadastro_vinculo_parametroRepositorio(
                    transacao.getContext()).Find(new object[]
                    {
                        prenota.grupo, prenota.empresa, ediProgramacao.cnpjcpfcodigo, 2
                    });

                if (parametroCadVinc == null)
                {
                    listaLogs.Add("Parâmetros do cadastro por tipo de documento não definidos. ");
                }


                if (string.IsNullOrEmpty(prenota.motorista))
                {
                    listaLogs.Add("Motorista não definido. ");
                }

                // Every gathered message is stored before stopping, so one run reports all missing
                // parameters at once.
                foreach (var log in listaLogs)
                {
                    gravarLogRetorno(transacao, log, System.Convert.ToInt32(prenota.id));
                }
                if (listaLogs.Count > 0)
                {
                    transacao.Rollback();
                    return;
                }
                

                notafiscalsimples nf = null;
                notafiscalsimples_item notaItemType = null;
                var notaRepositorio = new notafiscasimplesRepositorio(transacao.getContext());
                // Document type 31 builds internal-fuelling types and 30 builds the other pair;
                // pre-notes from executeImport always carry 30.
                if (prenota.tipodocumento == 31){
                    
                    nf = new AbastecimentoInterno();
                }

                if (prenota.tipodocumento == 30){
                    nf = new Ctf();
                }

                
                if (prenota.tipodocumento == 31){
                    notaItemType = new AbastecimentoInterno_Item();
                }

                if (prenota.tipodocumento == 30){
                    notaItemType = new Ctf_Item();
                }

                // The next note sequence is taken before the note is inserted and is passed to the
                // marker, pneu, consumption and payable steps below.
                nf.sequencia = notaRepositorio.buscaProximaSequencia(prenota);
                // Formatting and parsing the emission date removes its time of day.
                prenota.dtemissao = Convert.ToDateTime(prenota.dtemissao.ToString("yyyy-MM-dd"));
                fnc_busca_marcador_veiculo valorMarcador = null;
                fnc_calcula_notaFiscalsimplesinterna valoresCalculadosNotaInterna = null;
                fnc_calcula_notafiscalsimplesexterna valoresCalculadosNotaExterna = null;


                try
                {
                    var validacaoContabilidadePeriodoAuxiliar = prenotaRepositorio.verificaBloqueioContabilidade(transacao, prenota);
                    // When the returned flag equals "S", its message is stored against the
                    // pre-note and processing stops with a rollback.
                    if (validacaoContabilidadePeriodoAuxiliar.UsuarioPossuiAcessoEspecialDocumentoParaAlterarIgnorandoBloqueioContabilidade == "S")
                    {
                        gravarLogRetorno(transacao, validacaoContabilidadePeriodoAuxiliar.mensagem.ToString(), System.Convert.ToInt32(prenota.id));
                        transacao.Rollback();
                        return;
                    }

                    // buscaCavalo, buscaMarcadorVeiculo and calculaDiferenca run in this order on
                    // the same transaction, and the marker result feeds the difference
                    // calculation.
                    prenotaRepositorio.buscaCavalo(transacao, prenota);
                    valorMarcador = prenotaRepositorio.buscaMarcadorVeiculo(transacao, prenota, unidadeParametro.diferenciadornumeropadrao,
                        nf.sequencia);
                    prenotaRepositorio.calculaDiferenca(transacao, prenota, valorMarcador);
                }
                catch (Exception e)
                {
                    // The inner exception's message is preferred when there is one, since it
                    // usually carries the database text.
                    gravarLogRetorno(transacao, e.InnerException?.Message ?? e.Message, System.Convert.ToInt32(prenota.id));
                    transacao.Rollback();
                    return;
                }

                var valorMoeda = new moeda_cambioRepositorio(transacao.getContext()).buscaValorAtualMoedaPadrao();
                // With no unit price the item values are left as built; otherwise setting 1
                // calculates without discount (also getting the note) and 2 with discount, and
                // other values change nothing.
                if (prenota.valorunitario.HasValue)
                {
                    if (empresaParametro.valorutilizaredictf == 1)
                        notaItemType = notaItemType.calculaValoresSemDesconto(prenota, notaItemType, nf, valorMoeda);
                    else if (empresaParametro.valorutilizaredictf == 2)
                        notaItemType = notaItemType.calculaValoresComDesconto(prenota, notaItemType, valorMoeda);
                }

                nf = nf.TransformaPreNotaEmNotaFiscalSimples(nf, prenota);
                // The note header is inserted and saved on transacaoNota before any item, because
                // the item loop below looks it up by key to update its values.
                using (var notRepositorio = new notafiscasimplesRepositorio(transacaoNota.getContext()))
                {
                    transacaoNota.Begin();
                    try
                    {
                        notRepositorio.Adicionar(nf);
                        notRepositorio.SaveAll();
                    }
                    catch (Exception e)
                    {
                        // Two levels of inner exception are tried for the message, falling back to
                        // the outer one.
                        gravarLogRetorno(transacaoNota, e.InnerException?.InnerException?.Message ?? e.Message, System.Convert.ToInt32(prenota.id));
                        transacaoNota.Rollback();
                        transacao.Rollback();
                        return;
                    }
                }


                try
                {
                    using (var itemPreRepositorio = new pre_notafiscalsimples_itemRepositorio(transacao.getContext()))
                    {
                        // Items are read from the pre-note item table by the pre-note id, which is
                        // one item for pre-notes made by executeImport.
                        foreach (var itemPrenota in
                            itemPreRepositorio.Get(x => x.idnota == prenota.id).ToList())
                        {
                            //VERIFICAR CENTRO DE CUSTO X REDUZIDO 
                            if (new planoconta_habilitado_centrocustoRepositorio(transacao.getContext()).Get(x => x.grupo == itemPrenota.grupo &&
                                    x.empresa == itemPrenota.empresa &&
                                    x.reduzido == itemPrenota.reduzido &&
                                    x.centrocusto == itemPrenota.centrocusto).Count() == 0)
                            {
                                // The item's account code and cost centre must form an enabled
                                // pair in the chart of accounts for the item's group and company.
                                listaLogs.Add("Centro de Custo " + itemPrenota.centrocusto +
                                    " não habilitado para o Reduzido ");
                            }

                            //VERIFICAR SE A NOTA CONTEM REDUZIDO E CENTRO DE CUSTO
                            if (string.IsNullOrEmpty(itemPrenota.reduzido.ToString()))
                            {
                                // An empty account code is reported first; the cost centre is
                                // checked only when the account code has text.
                                listaLogs.Add("Reduzido não definido.");

                            }
                            else if (string.IsNullOrEmpty(itemPrenota.centrocusto.ToString()))
                            {
                                listaLogs.Add("Centro de Custo não definido.");

                            }
                            foreach (var log in listaLogs)
                            {
                                gravarLogRetorno(transacao, log, System.Convert.ToInt32(prenota.id));
                            }
                            // Messages from any item stop the whole note: both transactions roll
                            // back and no later item is tried.
                            if (listaLogs.Count > 0)
                            {
                                transacao.Rollback();
                                transacaoNota.Rollback();
                                return;
                            }

                            // The chained calls copy the pre-item, assign the item sequence within
                            // the note, apply defaults and then apply the document-type
                            // parameters, in that order.
                            notaItemType =
                                notaItemType.TransformaPreItemEmNotaFiscalSimplesItem(notaItemType, itemPrenota,
                                    prenota);
                            notaItemType = notaItemType.buscaSequencia(notaItemType, nf);
                            notaItemType = notaItemType.atribuiValoresPadrao(notaItemType);
                            notaItemType = notaItemType.atribuiValoresCadVinParamTipDoc(notaItemType, paramLoteNota);
                            // A failure in this block stores its message and goes to the next
                            // item, skipping the note value update and leaving semPendencia
                            // unchanged for this item.
                            try
                            {
                                using (var itemRepositorio = new notafiscalsimples_itemRepositorio(transacaoNota.getContext()))
                                {
                                    itemRepositorio.Adicionar(notaItemType);
                                    itemRepositorio.SaveAll();
                                }

                                prenotaRepositorio.verificaMarcacaoBomba(transacao, prenota, itemPrenota.bombacombustivel);
                                prenotaRepositorio.atualizaMovimentoPneu(transacao, prenota, veiculo,
                                    unidadeParametro.diferenciadornumeropadrao,
                                    nf.sequencia, itemPrenota);
                                // Internal and external totals are calculated from the factory
                                // consumption average and the note's marker, and both feed the
                                // header update below.
                                valoresCalculadosNotaInterna = prenotaRepositorio.calculaNotaSimplesInterna(transacao, prenota,
                                    unidadeParametro.diferenciadornumeropadrao,
                                    nf.sequencia, veiculo.mediaconsumofabrica, nf.marcador);
                                valoresCalculadosNotaExterna = prenotaRepositorio.calculaNotaSimplesExterna(transacao,
                                    prenota, unidadeParametro.diferenciadornumeropadrao,
                                    nf.sequencia, veiculo.mediaconsumofabrica, nf.marcador);
                            }
                            catch (Exception e)
                            {
                                gravarLogRetorno(transacao, (!string.IsNullOrEmpty(e.Message)? e.Message : e.InnerException.Message), System.Convert.ToInt32(prenota.id));
                                continue;
                            }

                            // The header is re-read from transacaoNota, has its values updated
                            // through a repository on transacao's context, and is then saved back
                            // through transacaoNota.
                            using (var notaRepository = new notafiscasimplesRepositorio(transacaoNota.getContext()))
                            {
                                var nota = notaRepository.Find(new object[]
                                    {
                                        nf.grupo, nf.empresa, nf.filial, nf.unidade, nf.diferenciadorsequencia,
                                        nf.sequencia
                                    });
                                nota = new notafiscasimplesRepositorio(transacao.getContext())
                                    .atualizaValoresAposInsercao(nota, valoresCalculadosNotaInterna,
                                        valoresCalculadosNotaExterna);
                                notaRepository.Atualizar(nota);
                                notaRepository.SaveAll();
                            }

                            // Set after at least one item has been fully stored, so a note where
                            // every item failed is rolled back below.
                            semPendencia = true;
                        }                           
                    }
                }
                catch (Exception e)
                {
                   gravarLogRetorno(transacao, e.InnerException?.Message ?? e.Message, System.Convert.ToInt32(prenota.id));
                }

                if (!semPendencia)
                {
                    transacao.Rollback();
                    transacaoNota.Rollback();
                    return;
                }

                // Runs outside a local try, so an exception here reaches the outer catch, which
                // only logs; the finally then disposes both transactions without a commit.
                prenotaRepositorio.geraContaAPagar(transacao, prenota, unidadeParametro.diferenciadornumeropadrao,
                    nf.sequencia, empresaParametro.reduzido1, parametroCadVinc, paramLoteNota, empresaParametro);

                try
                {
                    var retornoBloqueioKm = prenotaRepositorio.bloqueiaKmMaior(transacao, prenota,
                        unidadeParametro.diferenciadornumeropadrao, nf.sequencia, nf.marcador);
                    // Any non-empty message from the odometer block check stops processing with
                    // both transactions rolled back.
                    if (!string.IsNullOrEmpty(retornoBloqueioKm.mensagem) && !retornoBloqueioKm.mensagem.Equals(""))
                    {
                        gravarLogRetorno(transacao, retornoBloqueioKm.mensagem, System.Convert.ToInt32(prenota.id));
                        transacao.Rollback();
                        transacaoNota.Rollback();
                        return;
                    }
                }
                catch (Exception e)
                {
                    gravarLogRetorno(transacao, e.InnerException?.Message ?? e.Message, System.Convert.ToInt32(prenota.id));
                    transacaoNota.Rollback();
                    transacao.Rollback();
                    return;
                }


                try
                {
                    // Odometer recalculation, the semaphore change and the final note function run
                    // in this order, and a failure in any of them rolls back both transactions.
                    prenotaRepositorio.recalculaHodometro(transacao, prenota, unidadeParametro.diferenciadornumeropadrao,
                        nf.sequencia);
                    prenotaRepositorio.trocaSemaforo(transacao, prenota,
                        unidadeParametro.diferenciadornumeropadrao, nf.sequencia);
                    prenotaRepositorio.fncProcessaNota(transacao, prenota, unidadeParametro.diferenciadornumeropadrao,
                        nf.sequencia);


                }
                catch (Exception e)
                {
                    gravarLogRetorno(transacao, e.InnerException?.Message ?? e.Message, System.Convert.ToInt32(prenota.id));
                    transacao.Rollback();
                    transacaoNota.Rollback();
                    return;
                }
                using (var prenotaRepositorioAtualiza = new pre_notafiscalsimplesRepositorio(transacao.getContext()))
                {
                    // Status 2 marks the pre-note as processed, so executeProcessing no longer
                    // selects it.
                    prenotaRepositorioAtualiza.atualizaProcessada(prenota.id, 2);
                }
                // The pre-note side is committed before the note side.
                transacao.Commit();
                transacaoNota.Commit();
                transacaoNota.Dispose();
            }
            catch (Exception e)
            {
                // Exceptions not handled by the inner blocks only go to the service log, with no
                // message stored against the pre-note.
                log.GravarLog(enuTipoLog.Error, ToString() + ".VerificarNotaPendente", e);

            }
            finally
            {
                // Runs on every path, including early returns, releasing both transactions.
                transacao.Dispose();
                transacaoNota.Dispose();
            }
        }

        /// <summary>
        /// Stores an error message under a pre-note id and marks that pre-note with status 3. The
        /// given transaction is not used: both writes go through repositories built from the log
        /// callback. A failure here is only written to the service log.
        /// </summary>
        public void gravarLogRetorno(Transacao transacao, string mensagem, int id) {

            try
            {
                // Removes the literal error prefix text before storing the message.
                new pre_notafiscalsimples_erroRepositorio(log.GravaLog).insereErro(mensagem.Replace("ERROR: P0001:", ""), System.Convert.ToInt32(id), 1, 99);
                new pre_notafiscalsimplesRepositorio(log.GravaLog).atualizaProcessada(System.Convert.ToInt32(id), 3);
            }

            catch (Exception e)
            {
                log.GravarLog(enuTipoLog.Error, ToString() + ".VerificarNotaPendente", e);
            }
        }
}
}
