-- Tabelas, chaves e sequências do banco dos serviços (PostgreSQL 15).

-- Gerenciamento dos serviços: última execução e parâmetros de cada serviço (enuCodigoServico).
CREATE TABLE gerenciamentoservico (
    codigoservico integer PRIMARY KEY,
    dtultimaexecucao timestamp
);

CREATE TABLE gerenciamentoservico_parametro (
    codigoservico integer NOT NULL,
    nomeparametro varchar(100) NOT NULL,
    valorparametro text,
    PRIMARY KEY (codigoservico, nomeparametro)
);

-- Log dos serviços (LogIncluir.GravarLog).
CREATE TABLE logservico (
    sequencia bigserial PRIMARY KEY,
    codigoservico integer NOT NULL,
    tipolog integer NOT NULL,
    rotina text,
    mensagem text,
    parametros text,
    excecao text,
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Log do documento automático (LogIncluir.GravarLogDocumentoAutomatico).
CREATE TABLE gerardocumentoautomatico_log (
    sequencia bigserial PRIMARY KEY,
    tipolog integer NOT NULL,
    codigoservico integer NOT NULL,
    sequenciagerardocumentoautomatico bigint,
    rotina integer,
    local text,
    mensagem text,
    codigousuario integer,
    tipodocumento integer,
    grupo integer,
    empresa integer,
    filial integer,
    unidade integer,
    diferenciadornumero integer,
    serie integer,
    numero bigint,
    uf varchar(2),
    chaveacesso varchar(44),
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Último número dado por fnc_sequence a cada tabela e grupo/empresa/filial.
CREATE TABLE controlesequencia (
    tabela varchar(100) NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    ultimasequencia bigint NOT NULL,
    PRIMARY KEY (tabela, grupo, empresa, filial)
);

-- Tabelas das entidades (Repositorio.Entidades.Repositorios).

-- Configuração geral da instalação (endereço do serviço de impressão DratevioIWS).
CREATE TABLE aboutjetclass (
    urlwsimpressao varchar(500)
);

-- Afretamento (contrato de frete com terceiro), tipodocumento 24.
CREATE TABLE afretamento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    numero integer NOT NULL,
    codigousuario integer,
    usuarioemissor integer,
    valorvalepedagio numeric(18,6),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, numero)
);

-- Agendamento da limpeza periódica de uma tabela (CleanService).
CREATE TABLE agendamentodelecaoregistro (
    sequencia bigint NOT NULL,
    ativoinativo integer NOT NULL,
    executardomingo integer NOT NULL,
    executarsegunda integer NOT NULL,
    executarterca integer NOT NULL,
    executarquarta integer NOT NULL,
    executarquinta integer NOT NULL,
    executarsexta integer NOT NULL,
    executarsabado integer NOT NULL,
    hrexecucaoinicial time NOT NULL,
    hrexecucaofinal time NOT NULL,
    nometabela varchar(100),
    campodatafiltro varchar(100),
    qtddiapermanece integer NOT NULL,
    qtddelecaoregistro integer NOT NULL,
    executarvacuumanalyze integer NOT NULL,
    executarvacuumfull integer NOT NULL,
    executarreindex integer NOT NULL,
    PRIMARY KEY (sequencia)
);

-- Condições extras de um agendamento de limpeza: "campo operador valor", unidas por AND
-- (fnc_agendamentodelecaoregistro_montarcondicao).
CREATE TABLE agendamentodelecaoregistro_condicao (
    sequencia bigint NOT NULL,
    item integer NOT NULL,
    campo varchar(100) NOT NULL,
    operador varchar(20) NOT NULL,
    valor text NOT NULL,
    PRIMARY KEY (sequencia, item)
);

-- Arquivo a sincronizar com o armazenamento do DratevioIWS.
CREATE TABLE armazenamentosincronizacao (
    id bigint NOT NULL,
    situacao integer NOT NULL,
    PRIMARY KEY (id)
);

-- Averbação de seguro de um documento de transporte.
CREATE TABLE averbacaoseguro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    sequencia bigint NOT NULL,
    tipodocumento integer NOT NULL,
    evento integer NOT NULL,
    situacao integer NOT NULL,
    qtdtentativatransmissao integer NOT NULL,
    dtinc timestamp NOT NULL,
    filialdocumento integer NOT NULL,
    unidadedocumento integer NOT NULL,
    diferenciadornumerodocumento integer NOT NULL,
    seriedocumento integer,
    numerodocumento integer NOT NULL,
    filialaverbacao integer,
    unidadeaverbacao integer,
    protocolo varchar(50),
    PRIMARY KEY (grupo, empresa, sequencia)
);

-- Código de erro da administradora de averbação e se o serviço deve reprocessar o documento.
CREATE TABLE averbacaoseguro_listaerro (
    codigoerroadministradora varchar(20) NOT NULL,
    servicoreprocessarerro integer NOT NULL,
    PRIMARY KEY (codigoerroadministradora)
);

-- Cadastro de cliente/fornecedor/proprietário (CNPJ, CPF ou código).
CREATE TABLE cadastro (
    cnpjcpfcodigo varchar(20) NOT NULL,
    tacequiparado integer NOT NULL,
    PRIMARY KEY (cnpjcpfcodigo)
);

-- Parâmetros do vínculo de um cadastro com a empresa.
CREATE TABLE cadastro_vinculo_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    cnpjcpfcodigo varchar(20) NOT NULL,
    tipovinculo integer NOT NULL,
    PRIMARY KEY (grupo, empresa, cnpjcpfcodigo, tipovinculo)
);

-- Parâmetros do vínculo de um cadastro com a empresa por tipo de documento.
CREATE TABLE cadastro_vinculo_parametrotipodocumento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    cnpjcpfcodigo varchar(20) NOT NULL,
    tipovinculo integer NOT NULL,
    tipodocumento integer NOT NULL,
    formapagamento1 integer,
    produtopadraoimportacaopedagio integer,
    grupoprodutopadraoimportacaopedagio integer,
    subgrupoprodutopadraoimportacaopedagio integer,
    baseparaimportacaopedagio integer,
    reduzidoimportacaopedagio integer,
    centrocustoimportacaopedagio integer,
    PRIMARY KEY (grupo, empresa, cnpjcpfcodigo, tipovinculo, tipodocumento)
);

-- Coleta, tipodocumento 29: veiculo (placa), trajeto e pagamento eletrônico de frete (administradorapef = pagamentoeletronicofrete.sequencia)
-- levados ao manifesto; o manifesto gerado fica em *manifesto; sequenciagerardocumentoautomatico = pedido agrupador.
CREATE TABLE coleta (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    veiculo varchar(10),
    trajeto integer,
    pagamentoeletronicofrete integer,
    administradorapef integer,
    sequenciagerardocumentoautomatico bigint,
    filialmanifesto integer,
    unidademanifesto integer,
    diferenciadornumeromanifesto integer,
    seriemanifesto integer,
    numeromanifesto integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Conhecimento de transporte (CT-e), tipodocumento 6.
CREATE TABLE conhecimento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    tipoinclusao integer NOT NULL,
    emissaoeletronica integer NOT NULL,
    chaveacessocte varchar(44),
    remetente varchar(20),
    destinatario varchar(20),
    cnpjcpfcodigopagadorfrete varchar(20),
    codigousuario integer,
    usuarioemissor integer,
    dtcancelamento timestamp,
    dtinc timestamp NOT NULL DEFAULT now(),
    filialfatura integer,
    unidadefatura integer,
    sequenciafatura integer,
    chaveacessoctecontratante varchar(44),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Lote de documentos eletrônicos enviado à SEFAZ pelo EDIWS; situacao 1 = a enviar, 2 = enviado (recibo), 3 = processado.
CREATE TABLE documentoeletronicolote (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf varchar(2) NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    situacao integer NOT NULL,
    numeroreciboentrega bigint,
    usuario integer,
    qtdtentativatransmissao integer NOT NULL DEFAULT 0,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote)
);

-- Documento de um lote de documentos eletrônicos e a resposta da SEFAZ para ele; situacao 1 = a enviar, 2 = enviado, 3 = autorizado.
CREATE TABLE documentoeletronicolote_documento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf varchar(2) NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    chaveacesso varchar(44) NOT NULL,
    situacao integer NOT NULL,
    descricaostatusresposta text,
    filialdocumento integer,
    unidadedocumento integer,
    diferenciadornumerodocumento integer,
    seriedocumento integer,
    numerosequenciadocumento bigint,
    cnpjcpfcodigoemissordocumento varchar(20),
    qtdtentativatransmissao integer NOT NULL DEFAULT 0,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote, chaveacesso)
);

-- Configuração da empresa para as consultas DratevioI (chave do SIM).
CREATE TABLE dratevioi_empresa_configuracao (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    chaveacessosim varchar(100),
    PRIMARY KEY (grupo, empresa)
);

-- Intercâmbio EDI já importado (identificação do arquivo).
CREATE TABLE ediprocessado (
    identificacao varchar(100) NOT NULL,
    PRIMARY KEY (identificacao)
);

-- Agenda de importação EDI.
CREATE TABLE ediprogramacao (
    sequencia bigint NOT NULL,
    ativoinativo integer NOT NULL,
    tipoimportacao integer NOT NULL,
    codigoedi integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    cnpjcpfcodigo varchar(20),
    usuarioimportacao integer NOT NULL,
    diretorioorigemimportacao varchar(500),
    diretoriobackup varchar(500),
    diretoriodestino varchar(500),
    PRIMARY KEY (sequencia)
);

-- Log da importação EDI de uma agenda (EdiProgramacao_Log).
CREATE TABLE ediprogramacao_log (
    id bigint NOT NULL,
    sequencia bigint NOT NULL,
    mensagem text,
    PRIMARY KEY (id)
);

-- Configuração da empresa.
CREATE TABLE empresa_configuracao (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    chaveacessowebservicedocumentoeletronico varchar(100),
    checarduplicidadenotafiscalentrada integer NOT NULL,
    dtbloqueiocontabilidade date,
    PRIMARY KEY (grupo, empresa)
);

-- Parâmetros da empresa por tipo de documento.
CREATE TABLE empresa_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    tipodocumento integer NOT NULL,
    definicaotacequiparado integer NOT NULL,
    buscarmotorista integer NOT NULL,
    utilizarcentrocustoedictf integer NOT NULL,
    valorutilizaredictf integer NOT NULL,
    reduzido1 integer,
    PRIMARY KEY (grupo, empresa, tipodocumento)
);

-- Fatura, tipodocumento 7.
CREATE TABLE fatura (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    sequencia integer NOT NULL,
    composicao integer NOT NULL,
    dtcancelamento timestamp,
    codigousuario integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, sequencia)
);

-- Fila dos XML (e PDF) de documentos eletrônicos a distribuir.
CREATE TABLE filaxmldistribuicao (
    sequencia bigint NOT NULL,
    tipo integer NOT NULL,
    situacao integer NOT NULL,
    situacaopdf integer NOT NULL,
    tipodocumento integer,
    grupo integer,
    empresa integer,
    filial integer,
    unidade integer,
    cnpjcpfcodigoemissor varchar(20),
    diferenciadornumero integer,
    serie integer,
    numero bigint,
    chaveacesso varchar(44),
    uf varchar(2),
    numerolote bigint,
    sequenciaevento bigint,
    pastadestino varchar(500),
    PRIMARY KEY (sequencia)
);

-- Filial da empresa.
CREATE TABLE filial (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    cnpj varchar(14),
    uf varchar(2),
    ativoinativo integer NOT NULL,
    PRIMARY KEY (grupo, empresa, codigo)
);

-- Pedido de geração automática de documento.
CREATE TABLE gerardocumentoautomatico (
    sequencia bigint NOT NULL,
    tipodocumento integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer,
    serie integer,
    numero integer,
    agrupador integer,
    usuariocodigoemissor integer NOT NULL,
    rotina integer,
    situacao integer NOT NULL DEFAULT 1,
    mensagem text,
    dtinc timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (sequencia)
);

-- Vale pedágio a transmitir, gerado pela emissão automática.
CREATE TABLE gerardocumentoautomatico_valepedagio (
    sequencia bigint NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer NOT NULL,
    sequenciadocumento bigint NOT NULL,
    situacao integer NOT NULL,
    tentativatransmitir integer NOT NULL,
    PRIMARY KEY (sequencia, grupo, empresa, filial, unidade, diferenciadorsequencia, sequenciadocumento)
);

-- Gerenciamento de risco de uma viagem; cancelarautomaticamente 1 = a cancelar, 2 = cancelado, 3 = erro.
CREATE TABLE gerenciamentorisco (
    sequencia bigint NOT NULL,
    dtcancelamento timestamp,
    cancelarautomaticamente integer NOT NULL DEFAULT 0,
    justificativacancelamento varchar(255),
    grupodocumentoorigem integer,
    empresadocumentoorigem integer,
    filialdocumentoorigem integer,
    unidadedocumentoorigem integer,
    PRIMARY KEY (sequencia)
);

-- Configuração da geração de documentos a partir de XML emitido por terceiro.
CREATE TABLE integracaoxmlemitidoterceiro_documento (
    id integer NOT NULL,
    tipodocumento integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    usuarioemissor integer NOT NULL,
    PRIMARY KEY (id)
);

-- Configuração da importação de XML emitido por terceiro por web service.
CREATE TABLE integracaoxmlemitidoterceiro_xml (
    id integer NOT NULL,
    tipointegracao integer NOT NULL,
    ativo integer NOT NULL,
    ambienteemissao integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    consultardataespecifica integer NOT NULL,
    dtdataespecifica date,
    idsessao varchar(255),
    usuario varchar(100),
    senha varchar(100),
    PRIMARY KEY (id)
);

-- Erro da geração de documento a partir de XML emitido por terceiro (fnc_integracaoxmlemitidoterceiro_log).
CREATE TABLE integracaoxmlemitidoterceiro_log (
    sequencia bigserial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer,
    chaveacesso varchar(44),
    mensagem text,
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Documento da manifestação do destinatário (NF-e recebida).
CREATE TABLE manifestacaodestinatario (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    sequencia bigint NOT NULL,
    unidade integer,
    chaveacesso varchar(44),
    dtinc timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (grupo, empresa, filial, sequencia)
);

-- Parâmetros da manifestação do destinatário por filial.
CREATE TABLE manifestacaodestinatario_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidadeimportacaonotafiscalentrada integer,
    notafiscalentradaautomaticousuarioemissor integer NOT NULL,
    PRIMARY KEY (grupo, empresa, filial)
);

-- Manifesto de carga, tipodocumento 23.
CREATE TABLE manifesto (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    codigousuario integer,
    cnpjcpfcodigoveiculo varchar(20),
    pagamentoeletronicofrete integer,
    administradorapef integer,
    codigoadministradorapef integer,
    trajeto integer,
    filialafretamento integer,
    unidadeafretamento integer,
    diferenciadornumeroafretamento integer,
    numeroafretamento integer,
    tipoinclusao integer,
    dtinc timestamp NOT NULL DEFAULT now(),
    veiculo varchar(10),
    motorista varchar(20),
    dtemissao timestamp,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Manifesto eletrônico de documentos fiscais (MDF-e), tipodocumento 142.
CREATE TABLE manifestoeletronico (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    tipodocumento integer NOT NULL,
    tipodocumentoorigem integer,
    numerolotemdfe bigint,
    chaveacessomdfe varchar(44),
    veiculo varchar(10),
    tipoemitentemdfe integer,
    paiscarregamento integer,
    ufcarregamento varchar(2),
    paisdescarregamento integer,
    ufdescarregamento varchar(2),
    situacaomdfe integer NOT NULL,
    encerrarautomaticamente integer NOT NULL,
    dtinc timestamp NOT NULL,
    dtcancelamento timestamp,
    codigousuario integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Câmbio de uma moeda numa data.
CREATE TABLE moeda_cambio (
    moeda integer NOT NULL,
    dtcambio date NOT NULL,
    valor numeric(18,6),
    PRIMARY KEY (moeda, dtcambio)
);

-- Nota fiscal de entrada.
CREATE TABLE notafiscalentrada (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    cnpjcpfcodigoemissor varchar(20) NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    chaveacesso varchar(44),
    dtemissao timestamp,
    codigousuario integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero)
);

-- Nota fiscal de saída (NF-e), tipodocumento 12.
CREATE TABLE notafiscalsaida (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    cnpjcpfcodigoemissor varchar(20) NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    cnpjcpfcodigo varchar(20),
    codigousuario integer,
    tipoinclusao integer,
    dtinc timestamp NOT NULL DEFAULT now(),
    chaveacessonfe varchar(44),
    dtcancelamento timestamp,
    PRIMARY KEY (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero)
);

-- Nota fiscal de serviço, tipodocumento 10.
CREATE TABLE notafiscalservico (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    emissaoeletronica integer NOT NULL,
    codigousuario integer,
    usuarioemissor integer,
    tipoinclusao integer,
    dtinc timestamp NOT NULL DEFAULT now(),
    filialfatura integer,
    unidadefatura integer,
    sequenciafatura integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Nota fiscal simples (abastecimento interno e CTF).
CREATE TABLE notafiscalsimples (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer NOT NULL,
    sequencia integer NOT NULL,
    marcador numeric(18,6),
    tipodocumento integer,
    fornecedor varchar(20),
    numero bigint,
    dtemissao timestamp,
    dtentrada date,
    dtinc timestamp,
    veiculo varchar(10),
    cavalo varchar(10),
    motorista varchar(20),
    condicaopagamento integer,
    formapagamento integer,
    kmpercorrido numeric(18,6),
    mediaconsumo numeric(18,6),
    percentualmediafabrica numeric(18,6),
    valortotal numeric(18,6),
    valordesconto numeric(18,6),
    valorapagar numeric(18,6),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia)
);

-- Item da nota fiscal simples.
CREATE TABLE notafiscalsimples_item (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer NOT NULL,
    sequencia integer NOT NULL,
    sequenciaitem integer NOT NULL,
    reduzido integer,
    centrocusto integer,
    dtinc timestamp,
    produto integer,
    grupoproduto integer,
    subgrupoproduto integer,
    tipocombustivel integer,
    bombacombustivel integer,
    basepara integer,
    complementodescricaoproduto varchar(255),
    quantidade numeric(18,6),
    valorunitario numeric(18,6),
    valortotal numeric(18,6),
    valordesconto numeric(18,6),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia, sequenciaitem)
);

-- Pagamento eletrônico de frete (PEF), tipodocumento 133; cancelarautomaticamente 1 = a cancelar, 2 = cancelado, 3 = erro.
CREATE TABLE pagamentoeletronicofrete (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    sequencia integer NOT NULL,
    administradorapef integer NOT NULL,
    cancelarautomaticamente integer NOT NULL DEFAULT 0,
    justificativacancelamento varchar(255),
    dtcancelamento timestamp,
    PRIMARY KEY (grupo, empresa, sequencia)
);

-- Explicação de um código de mensagem da administradora de PEF (fnc_pef_mensagemauxiliar).
CREATE TABLE pef_mensagemauxiliar (
    administradorapef integer NOT NULL,
    codigomensagem varchar(20) NOT NULL,
    mensagemauxiliar text NOT NULL,
    PRIMARY KEY (administradorapef, codigomensagem)
);

-- Centro de custo habilitado para uma conta reduzida do plano de contas.
CREATE TABLE planoconta_habilitado_centrocusto (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    reduzido integer NOT NULL,
    centrocusto integer NOT NULL,
    PRIMARY KEY (grupo, empresa, reduzido, centrocusto)
);

-- Pré-nota fiscal simples importada de arquivo EDI, antes de virar nota fiscal simples.
CREATE TABLE pre_notafiscalsimples (
    id bigint NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer,
    tipodocumento integer NOT NULL,
    status integer NOT NULL,
    semaforo integer NOT NULL,
    fornecedor varchar(20),
    numero bigint NOT NULL,
    dtemissao timestamp NOT NULL,
    dtentrada date NOT NULL,
    dtinc timestamp NOT NULL,
    veiculo varchar(10),
    motorista varchar(20),
    tipofrota integer,
    empresalocado integer,
    filiallocado integer,
    unidadelocado integer,
    cnpjcpfcodigoveiculo varchar(20),
    filialproprietaria integer,
    condicaopagamento integer,
    formapagamento integer,
    moedautilizada integer NOT NULL,
    codigousuario integer NOT NULL,
    usuarioemissor integer NOT NULL,
    tipocombustivel integer,
    quantidadetotalcombustivel numeric(18,6),
    valorunitario numeric(18,6),
    valortotal numeric(18,6),
    valordesconto numeric(18,6),
    valorapagar numeric(18,6),
    complementodescricaoproduto varchar(255),
    marcador numeric(18,6),
    sequencia integer,
    PRIMARY KEY (id)
);

-- Erro encontrado no processamento de uma pré-nota fiscal simples.
CREATE TABLE pre_notafiscalsimples_erro (
    id bigint NOT NULL,
    idnota bigint NOT NULL,
    tipo integer,
    codigo integer,
    mensagem text,
    PRIMARY KEY (id)
);

-- Item da pré-nota fiscal simples.
CREATE TABLE pre_notafiscalsimples_item (
    idnota bigint NOT NULL,
    sequenciaitem integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer,
    dtinc timestamp NOT NULL,
    produto integer,
    grupoproduto integer,
    subgrupoproduto integer,
    tipocombustivel integer,
    bombacombustivel integer,
    basepara integer,
    reduzido integer,
    centrocusto integer,
    complementodescricaoproduto varchar(255),
    quantidade numeric(18,6),
    valorunitario numeric(18,6),
    valortotal numeric(18,6),
    valordesconto numeric(18,6),
    PRIMARY KEY (idnota, sequenciaitem)
);

-- Produto.
CREATE TABLE produto (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    tipocombustivel integer,
    PRIMARY KEY (grupo, empresa, codigo)
);

-- Agrupamento contábil do produto (grupo, subgrupo, conta reduzida, centro de custo).
CREATE TABLE produto_agrupamento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    produto integer NOT NULL,
    grupoproduto integer,
    subgruproduto integer,
    reduzido integer,
    centrocusto integer,
    basepara integer,
    PRIMARY KEY (grupo, empresa, produto)
);

-- Produto do fornecedor ligado ao produto da empresa.
CREATE TABLE produto_clifor_fornecedor (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    cnpjcpfcodigo varchar(20) NOT NULL,
    produtoorigem integer NOT NULL,
    produto integer,
    PRIMARY KEY (grupo, empresa, cnpjcpfcodigo, produtoorigem)
);

-- Solicitação de download de documentos feita pelo SAC.
CREATE TABLE sac_solicitacaodownload (
    id bigint NOT NULL,
    dtexpira timestamp NOT NULL,
    PRIMARY KEY (id)
);

-- Documento de uma solicitação de download do SAC e os arquivos gerados para ele.
CREATE TABLE sac_solicitacaodownloaddocumento (
    id bigint NOT NULL,
    idsolicitacao bigint NOT NULL,
    tipodocumento integer NOT NULL,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer,
    serie integer,
    numero bigint,
    chaveacesso varchar(44),
    situacaoxml integer NOT NULL,
    nomearquivoxml varchar(255),
    conteudoarquivoxml text,
    situacaoxmlcancelamento integer NOT NULL,
    nomearquivoxmlcancelamento varchar(255),
    conteudoarquivoxmlcancelamento text,
    situacaopdf integer NOT NULL,
    nomearquivopdfdocumento varchar(255),
    conteudoarquivopdfdocumento bytea,
    situacaofatura integer NOT NULL,
    filialfatura integer,
    unidadefatura integer,
    diferenciadornumerofatura integer,
    numerofatura integer,
    sequenciafatura integer,
    nomearquivopdffatura varchar(255),
    conteudoarquivopdffatura bytea,
    PRIMARY KEY (id)
);

-- Log de uma solicitação de download do SAC.
CREATE TABLE sac_solicitacaodownloadlog (
    id bigint NOT NULL,
    idsolicitacaodownload bigint NOT NULL,
    idsolicitacaodownloaddoc bigint,
    tipolog integer NOT NULL,
    mensagem text,
    lido integer NOT NULL,
    dtinc timestamp NOT NULL,
    PRIMARY KEY (id)
);

-- Tipo de documento.
CREATE TABLE tipodocumento (
    codigo integer NOT NULL,
    descricao varchar(100),
    PRIMARY KEY (codigo)
);
INSERT INTO tipodocumento VALUES (6, 'CONHECIMENTO'), (12, 'NOTA FISCAL DE SAIDA');

-- Centro de custo por tipo de veículo e local do veículo.
CREATE TABLE tipoveiculo_centrocusto (
    tipoveiculo integer NOT NULL,
    empresalocado integer NOT NULL,
    filiallocado integer NOT NULL,
    unidadelocado integer NOT NULL,
    centrocusto integer,
    PRIMARY KEY (tipoveiculo, empresalocado, filiallocado, unidadelocado)
);

-- Parâmetros da unidade por tipo de documento.
CREATE TABLE unidade_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    tipodocumento integer NOT NULL,
    emitirdocumentoeletronico integer NOT NULL,
    contingenciadocumentoeletronico integer NOT NULL,
    modalidadecontingencia integer,
    quantidadedocumentosloteemissaonormal integer,
    quantidadedocumentosloteemissaocontingencia integer,
    utilizarseriedistinta integer NOT NULL,
    seriepadrao integer,
    diferenciadornumeropadrao integer NOT NULL,
    encerrarsetiveranterioremaberto integer NOT NULL,
    imprimirafretamentoaposdocumento integer NOT NULL,
    condicaopagamento integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, tipodocumento)
);

-- Vale pedágio, tipodocumento 76.
CREATE TABLE valepedagio (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    numero integer NOT NULL,
    situacaointerno integer NOT NULL,
    usuarioemissor integer,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, numero)
);

-- Veículo (placa).
CREATE TABLE veiculo (
    placa varchar(10) NOT NULL,
    tipoveiculo integer,
    tipofrota integer,
    proprietario varchar(20),
    filial integer,
    empresalocado integer,
    filiallocado integer,
    unidadelocado integer,
    centrocusto integer,
    mediaconsumofabrica numeric(18,6),
    cavalo varchar(10),
    hodometro numeric(18,6),
    PRIMARY KEY (placa)
);

-- Motorista ligado a um veículo.
CREATE TABLE veiculo_motorista (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    veiculo varchar(10) NOT NULL,
    motorista varchar(20) NOT NULL,
    PRIMARY KEY (grupo, empresa, veiculo, motorista)
);

-- XML de documento eletrônico (CT-e, NF-e, MDF-e) importado ou baixado.
CREATE TABLE xmldocumentoeletronico (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    sequencia bigint NOT NULL,
    dtinc timestamp NOT NULL,
    dtalt timestamp,
    tipodocumento integer NOT NULL,
    tipoinclusao integer NOT NULL,
    operacao smallint NOT NULL,
    chaveacesso varchar(44),
    cnpjcpfcodigoemissor varchar(20),
    versaolayout varchar(10),
    conteudoxml text,
    emissaoterceiro integer NOT NULL,
    geradodocumentoidee integer NOT NULL,
    cancelardocumentoidee integer NOT NULL,
    dtcancelamento timestamp,
    numeroprotocolocancelamento bigint,
    motivocancelamento text,
    cnpjcpfcodigoseguradora varchar(20),
    nomeseguradora varchar(255),
    numeroapoliceseguradora varchar(50),
    protocoloaverbacaoseguradora varchar(50),
    PRIMARY KEY (grupo, empresa, filial, sequencia)
);

-- Chave de acesso de NF-e cujo XML deve ser baixado.
CREATE TABLE xmldownload (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    chaveacesso varchar(44) NOT NULL,
    situacao integer NOT NULL,
    mensagem text,
    dtalt timestamp,
    PRIMARY KEY (grupo, empresa, filial, chaveacesso)
);

-- Chave de acesso de NF-e de entrada a gerar ou excluir automaticamente.
CREATE TABLE xmlemissaonotafiscalentrada (
    sequencia bigint NOT NULL,
    chaveacesso varchar(44),
    codigousuario integer NOT NULL,
    dtinc timestamp NOT NULL,
    situacaoemissao integer NOT NULL,
    situacaoexcluir integer NOT NULL,
    mensagem text,
    PRIMARY KEY (sequencia)
);

-- CT-e da integração VBLOG (subcontratação e download da NF-e).
CREATE TABLE xmlintegracaovblog (
    chaveacessocte varchar(44) NOT NULL,
    dtinc timestamp NOT NULL,
    enviarctesubcontratacao integer NOT NULL,
    downloadxmlnfe integer NOT NULL,
    PRIMARY KEY (chaveacessocte)
);

-- Sequência das pré-notas fiscais simples (pre_notafiscalsimples.id).
CREATE SEQUENCE pre_notafiscalsimples_seq;

-- Conta a pagar gerada pela nota fiscal simples (uma por nota).
CREATE TABLE contapagar (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadorsequencia integer NOT NULL,
    sequencia integer NOT NULL,
    fornecedor varchar(20),
    numero bigint,
    dtemissao timestamp,
    dtentrada date,
    condicaopagamento integer,
    formapagamento integer,
    reduzido integer,
    valor numeric(18,6),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadorsequencia, sequencia)
);

-- Pneus montados no veículo: marcador do veículo na última atualização e quilômetros rodados.
CREATE TABLE pneu (
    codigo varchar(20) NOT NULL,
    veiculo varchar(10),
    marcador numeric(18,6),
    kmrodado numeric(18,6) NOT NULL DEFAULT 0,
    PRIMARY KEY (codigo)
);

-- Bombas de combustível da unidade (abastecimento interno) e a marcação do seu medidor.
CREATE TABLE bombacombustivel (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    codigo integer NOT NULL,
    marcador numeric(18,6) NOT NULL DEFAULT 0,
    PRIMARY KEY (grupo, empresa, filial, unidade, codigo)
);

-- Sequências dos erros das pré-notas e das linhas do log da importação EDI.
CREATE SEQUENCE pre_notafiscalsimples_erro_seq;
CREATE SEQUENCE ediprogramacao_log_seq;
