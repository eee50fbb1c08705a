-- Funções do banco chamadas pelos serviços (Repositorio.DAL.Funcoes).

-- Registra a última execução do serviço (hora informada, ou agora).
CREATE OR REPLACE FUNCTION fnc_gerenciamentoservico_atualizarultimaexecucao(pcodigoservico bigint, pdataexecucao timestamp)
RETURNS TABLE (retorno boolean) AS $$
BEGIN
    INSERT INTO gerenciamentoservico (codigoservico, dtultimaexecucao)
    VALUES (pcodigoservico, coalesce(pdataexecucao, now()))
    ON CONFLICT (codigoservico) DO UPDATE SET dtultimaexecucao = excluded.dtultimaexecucao;
    RETURN QUERY SELECT true;
END;
$$ LANGUAGE plpgsql;

-- Próximo número da tabela para o grupo/empresa/filial.
CREATE OR REPLACE FUNCTION fnc_sequence(ptabela varchar, pgrupo integer, pempresa integer, pfilial integer)
RETURNS TABLE (sequencia bigint) AS $$
BEGIN
    RETURN QUERY
    INSERT INTO controlesequencia AS c (tabela, grupo, empresa, filial, ultimasequencia)
    VALUES (ptabela, coalesce(pgrupo, 0), coalesce(pempresa, 0), coalesce(pfilial, 0), 1)
    ON CONFLICT (tabela, grupo, empresa, filial) DO UPDATE SET ultimasequencia = c.ultimasequencia + 1
    RETURNING c.ultimasequencia;
END;
$$ LANGUAGE plpgsql;

-- issue 7: IDEE

-- Texto do primeiro nó do caminho XPath no XML importado (os caminhos usam local-name(), valem com e sem namespace).
CREATE OR REPLACE FUNCTION fnc_importarxml_valor(pxml xml, pcaminho text)
RETURNS text AS $$
    SELECT trim((xpath(pcaminho || '/text()', pxml))[1]::text);
$$ LANGUAGE sql IMMUTABLE;

-- Gera o conhecimento (tipoinclusao 3 = importado de XML) do CT-e emitido por terceiro em nome da filial, com a
-- averbação de seguro a emitir, e marca o XML como gerado.
CREATE OR REPLACE FUNCTION fnc_conhecimento_importarxml_gerarcte(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pusuarioemissor integer, pchaveacesso varchar, pid integer)
RETURNS TABLE (erro boolean, mensagem text, grupo integer, empresa integer, filial integer, unidade integer,
    diferenciadornumero integer, serie integer, numero integer) AS $$
#variable_conflict use_column
DECLARE
    vxml xml;
    vgerado integer;
    vdif integer;
    vserie integer;
    vnumero integer;
    vrem varchar;
    vdest varchar;
    vtoma varchar;
BEGIN
    SELECT xmlparse(document d.conteudoxml), d.geradodocumentoidee INTO vxml, vgerado
    FROM xmldocumentoeletronico d WHERE d.chaveacesso = pchaveacesso AND d.tipodocumento = 6 LIMIT 1;
    IF vxml IS NULL THEN
        RETURN QUERY SELECT true, format('XML do CT-e %s não encontrado.', pchaveacesso), NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
        RETURN;
    ELSIF vgerado = 1 THEN
        RETURN QUERY SELECT true, format('O CT-e %s já foi gerado.', pchaveacesso), NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
        RETURN;
    END IF;

    vserie := fnc_importarxml_valor(vxml, '//*[local-name()="ide"]/*[local-name()="serie"]')::integer;
    vnumero := fnc_importarxml_valor(vxml, '//*[local-name()="ide"]/*[local-name()="nCT"]')::integer;
    vdif := coalesce((SELECT up.diferenciadornumeropadrao FROM unidade_parametro up WHERE up.grupo = pgrupo AND up.empresa = pempresa
        AND up.filial = pfilial AND up.unidade = punidade AND up.tipodocumento = 6), 0);
    vrem := fnc_importarxml_valor(vxml, '//*[local-name()="rem"]/*[local-name()="CNPJ" or local-name()="CPF"]');
    vdest := fnc_importarxml_valor(vxml, '//*[local-name()="dest"]/*[local-name()="CNPJ" or local-name()="CPF"]');
    -- tomador: toma4 informado, ou toma3/toma (0 remetente, 1 expedidor, 2 recebedor, 3 destinatário)
    vtoma := coalesce(fnc_importarxml_valor(vxml, '//*[local-name()="toma4"]/*[local-name()="CNPJ" or local-name()="CPF"]'),
        CASE fnc_importarxml_valor(vxml, '//*[local-name()="toma3"]/*[local-name()="toma"]')
            WHEN '0' THEN vrem
            WHEN '1' THEN fnc_importarxml_valor(vxml, '//*[local-name()="exped"]/*[local-name()="CNPJ" or local-name()="CPF"]')
            WHEN '2' THEN fnc_importarxml_valor(vxml, '//*[local-name()="receb"]/*[local-name()="CNPJ" or local-name()="CPF"]')
            WHEN '3' THEN vdest END);

    INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipoinclusao, emissaoeletronica,
        chaveacessocte, remetente, destinatario, cnpjcpfcodigopagadorfrete, codigousuario, usuarioemissor)
    VALUES (pgrupo, pempresa, pfilial, punidade, vdif, vserie, vnumero, 3, 1, pchaveacesso, vrem, vdest, vtoma, pusuarioemissor, pusuarioemissor);

    INSERT INTO averbacaoseguro (grupo, empresa, sequencia, tipodocumento, evento, situacao, qtdtentativatransmissao, dtinc,
        filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerodocumento, filialaverbacao, unidadeaverbacao)
    SELECT pgrupo, pempresa, coalesce(max(a.sequencia), 0) + 1, 6, 1, 1, 0, now(), pfilial, punidade, vdif, vserie, vnumero, pfilial, punidade
    FROM averbacaoseguro a WHERE a.grupo = pgrupo AND a.empresa = pempresa;

    UPDATE xmldocumentoeletronico SET geradodocumentoidee = 1, dtalt = now() WHERE chaveacesso = pchaveacesso AND tipodocumento = 6;

    RETURN QUERY SELECT false, format('Conhecimento %s gerado do CT-e %s (configuração %s).', vnumero, pchaveacesso, pid),
        pgrupo, pempresa, pfilial, punidade, vdif, vserie, vnumero;
EXCEPTION WHEN OTHERS THEN
    RETURN QUERY SELECT true, SQLERRM::text, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
END;
$$ LANGUAGE plpgsql;

-- Gera a nota fiscal de saída da NF-e emitida por terceiro em nome da filial e marca o XML como gerado.
CREATE OR REPLACE FUNCTION fnc_integracaoxmlemitidoterceiro(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pusuarioemissor integer, pchaveacesso varchar, pid integer)
RETURNS TABLE (erro boolean, mensagem text, grupo integer, empresa integer, filial integer, unidade integer,
    diferenciadornumero integer, serie integer, numero integer) AS $$
#variable_conflict use_column
DECLARE
    vxml xml;
    vgerado integer;
    vdif integer;
    vserie integer;
    vnumero integer;
BEGIN
    SELECT xmlparse(document d.conteudoxml), d.geradodocumentoidee INTO vxml, vgerado
    FROM xmldocumentoeletronico d WHERE d.chaveacesso = pchaveacesso AND d.tipodocumento = 12 LIMIT 1;
    IF vxml IS NULL THEN
        RETURN QUERY SELECT true, format('XML da NF-e %s não encontrado.', pchaveacesso), NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
        RETURN;
    ELSIF vgerado = 1 THEN
        RETURN QUERY SELECT true, format('A NF-e %s já foi gerada.', pchaveacesso), NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
        RETURN;
    END IF;

    vserie := fnc_importarxml_valor(vxml, '//*[local-name()="ide"]/*[local-name()="serie"]')::integer;
    vnumero := fnc_importarxml_valor(vxml, '//*[local-name()="ide"]/*[local-name()="nNF"]')::integer;
    vdif := coalesce((SELECT up.diferenciadornumeropadrao FROM unidade_parametro up WHERE up.grupo = pgrupo AND up.empresa = pempresa
        AND up.filial = pfilial AND up.unidade = punidade AND up.tipodocumento = 12), 0);

    INSERT INTO notafiscalsaida (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, cnpjcpfcodigo, chaveacessonfe)
    VALUES (pgrupo, pempresa, pfilial, punidade, fnc_importarxml_valor(vxml, '//*[local-name()="emit"]/*[local-name()="CNPJ"]'), vdif, vserie, vnumero,
        fnc_importarxml_valor(vxml, '//*[local-name()="dest"]/*[local-name()="CNPJ" or local-name()="CPF"]'), pchaveacesso);

    UPDATE xmldocumentoeletronico SET geradodocumentoidee = 1, dtalt = now() WHERE chaveacesso = pchaveacesso AND tipodocumento = 12;

    RETURN QUERY SELECT false, format('Nota fiscal de saída %s gerada da NF-e %s (configuração %s).', vnumero, pchaveacesso, pid),
        pgrupo, pempresa, pfilial, punidade, vdif, vserie, vnumero;
EXCEPTION WHEN OTHERS THEN
    RETURN QUERY SELECT true, SQLERRM::text, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
END;
$$ LANGUAGE plpgsql;

-- Registra o erro da geração de documento a partir do XML emitido por terceiro.
CREATE OR REPLACE FUNCTION fnc_integracaoxmlemitidoterceiro_log(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pchaveacesso varchar, pmensagem text)
RETURNS TABLE (sequencia bigint) AS $$
BEGIN
    RETURN QUERY
    INSERT INTO integracaoxmlemitidoterceiro_log AS l (grupo, empresa, filial, unidade, chaveacesso, mensagem)
    VALUES (pgrupo, pempresa, pfilial, punidade, pchaveacesso, pmensagem)
    RETURNING l.sequencia;
END;
$$ LANGUAGE plpgsql;

-- Cancela o documento (6 conhecimento, 12 nota fiscal de saída) gerado de um XML importado que recebeu o evento de
-- cancelamento; um conhecimento averbado ganha a averbação do cancelamento (evento 2) a emitir. Com a chave de acesso,
-- o XML deixa de pedir cancelamento (cancelardocumentoidee 2).
CREATE OR REPLACE FUNCTION fnc_cancelar_documento_importadoxml(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer,
    punidade integer, pcnpjcpfcodigoemissor varchar, pdiferenciadornumero integer, pserie integer, pnumero integer, pchaveacesso varchar,
    pusuario integer, pmotivo text, pdtcancelamento timestamp, pprotocolo bigint)
RETURNS TABLE (erro boolean, mensagem text, averbar boolean, grupoaverbacao integer, empresaaverbacao integer, sequenciaaverbacao bigint) AS $$
#variable_conflict use_column
DECLARE
    vsequencia bigint;
BEGIN
    IF ptipodocumento = 6 THEN
        UPDATE conhecimento SET dtcancelamento = pdtcancelamento
        WHERE grupo = pgrupo AND empresa = pempresa AND filial = pfilial AND unidade = punidade AND diferenciadornumero = pdiferenciadornumero
          AND serie = pserie AND numero = pnumero AND dtcancelamento IS NULL;
    ELSIF ptipodocumento = 12 THEN
        UPDATE notafiscalsaida SET dtcancelamento = pdtcancelamento
        WHERE grupo = pgrupo AND empresa = pempresa AND filial = pfilial AND unidade = punidade AND cnpjcpfcodigoemissor = pcnpjcpfcodigoemissor
          AND diferenciadornumero = pdiferenciadornumero AND serie = pserie AND numero = pnumero AND dtcancelamento IS NULL;
    ELSE
        RETURN QUERY SELECT true, format('Tipo de documento %s sem cancelamento de documento importado.', ptipodocumento), false, NULL::int, NULL::int, NULL::bigint;
        RETURN;
    END IF;
    IF NOT FOUND THEN
        RETURN QUERY SELECT true, format('Documento %s/%s/%s/%s %s-%s não encontrado ou já cancelado.', pgrupo, pempresa, pfilial, punidade, pserie, pnumero), false, NULL::int, NULL::int, NULL::bigint;
        RETURN;
    END IF;

    IF ptipodocumento = 6 AND EXISTS (SELECT 1 FROM averbacaoseguro a WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.tipodocumento = 6
            AND a.filialdocumento = pfilial AND a.unidadedocumento = punidade AND a.diferenciadornumerodocumento = pdiferenciadornumero
            AND a.seriedocumento = pserie AND a.numerodocumento = pnumero AND a.evento = 1) THEN
        INSERT INTO averbacaoseguro AS n (grupo, empresa, sequencia, tipodocumento, evento, situacao, qtdtentativatransmissao, dtinc,
            filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerodocumento, filialaverbacao, unidadeaverbacao)
        SELECT pgrupo, pempresa, coalesce(max(a.sequencia), 0) + 1, 6, 2, 1, 0, now(), pfilial, punidade, pdiferenciadornumero, pserie, pnumero, pfilial, punidade
        FROM averbacaoseguro a WHERE a.grupo = pgrupo AND a.empresa = pempresa
        RETURNING n.sequencia INTO vsequencia;
    END IF;

    IF pchaveacesso IS NOT NULL THEN
        UPDATE xmldocumentoeletronico SET cancelardocumentoidee = 2 WHERE chaveacesso = pchaveacesso;
    END IF;

    RETURN QUERY SELECT false, format('Cancelado documento com sucesso, Grupo: %s, Empresa: %s, Filial: %s, Unidade: %s, Serie: %s, Numero: %s, em %s, protocolo %s: %s',
            pgrupo, pempresa, pfilial, punidade, pserie, pnumero, pdtcancelamento, pprotocolo, pmotivo),
        vsequencia IS NOT NULL, CASE WHEN vsequencia IS NULL THEN NULL ELSE pgrupo END, CASE WHEN vsequencia IS NULL THEN NULL ELSE pempresa END, vsequencia;
END;
$$ LANGUAGE plpgsql;
