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
