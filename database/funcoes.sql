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

-- issue 4: CleanService

-- Condição extra do agendamento de limpeza: as linhas de agendamentodelecaoregistro_condicao, em ordem de item,
-- como "campo operador 'valor'" unidas por AND; vazia quando não há nenhuma. Retorno false com a mensagem quando
-- o agendamento não existe, a tabela não existe, a tabela não tem o campo ou o operador não é aceito.
CREATE OR REPLACE FUNCTION fnc_agendamentodelecaoregistro_montarcondicao(psequencia bigint)
RETURNS TABLE (retorno boolean, mensagem text, condicao text) AS $$
DECLARE
    vtabela varchar;
    vcondicao text := '';
    c record;
BEGIN
    SELECT a.nometabela INTO vtabela FROM agendamentodelecaoregistro a WHERE a.sequencia = psequencia;
    IF NOT FOUND THEN
        RETURN QUERY SELECT false, format('Agendamento %s não encontrado', psequencia), NULL::text;
        RETURN;
    END IF;
    FOR c IN SELECT x.item, x.campo, upper(trim(x.operador)) AS operador, x.valor
             FROM agendamentodelecaoregistro_condicao x WHERE x.sequencia = psequencia ORDER BY x.item LOOP
        IF to_regclass(vtabela) IS NULL THEN
            RETURN QUERY SELECT false, format('A tabela %s não existe', vtabela), NULL::text;
            RETURN;
        END IF;
        IF NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass(vtabela) AND attname = c.campo AND attnum > 0 AND NOT attisdropped) THEN
            RETURN QUERY SELECT false, format('Item %s: a tabela %s não tem o campo %s', c.item, vtabela, c.campo), NULL::text;
            RETURN;
        END IF;
        IF c.operador NOT IN ('=', '<>', '<', '<=', '>', '>=', 'LIKE', 'NOT LIKE') THEN
            RETURN QUERY SELECT false, format('Item %s: operador %s não aceito', c.item, c.operador), NULL::text;
            RETURN;
        END IF;
        vcondicao := vcondicao || CASE WHEN vcondicao = '' THEN '' ELSE ' AND ' END || format('%I %s %L', c.campo, c.operador, c.valor);
    END LOOP;
    RETURN QUERY SELECT true, ''::text, vcondicao;
END;
$$ LANGUAGE plpgsql;

-- Exclusão de um lote: até pqtddelecaoregistro linhas de ptabela com pcampodatafiltro anterior a pqtddiapermanece dias
-- atrás e que atendem pcondicao (o chamador a manda com as barras dobradas: '//' volta a '/'). Com pexecutar false
-- só conta o lote. mensagem = total do lote; retorno false com o erro quando o comando falha.
CREATE OR REPLACE FUNCTION fnc_delecaodinamica_registro(ptabela varchar, pcampodatafiltro varchar, pqtddiapermanece integer,
    pqtddelecaoregistro integer, pcondicao text, pexecutar boolean)
RETURNS TABLE (retorno boolean, mensagem text, linhasafetadas bigint) AS $$
DECLARE
    vfiltro text;
    vtotal bigint;
BEGIN
    vfiltro := format('%I < now() - %s * interval ''1 day''', pcampodatafiltro, pqtddiapermanece);
    IF coalesce(pcondicao, '') <> '' THEN
        vfiltro := vfiltro || ' AND (' || replace(pcondicao, '//', '/') || ')';
    END IF;
    IF pexecutar THEN
        EXECUTE format('DELETE FROM %s WHERE ctid IN (SELECT ctid FROM %s WHERE %s LIMIT %s)', ptabela::regclass, ptabela::regclass, vfiltro, pqtddelecaoregistro);
        GET DIAGNOSTICS vtotal = ROW_COUNT;
    ELSE
        EXECUTE format('SELECT count(*) FROM (SELECT 1 FROM %s WHERE %s LIMIT %s) t', ptabela::regclass, vfiltro, pqtddelecaoregistro) INTO vtotal;
    END IF;
    RETURN QUERY SELECT true, vtotal::text, vtotal;
EXCEPTION WHEN OTHERS THEN
    RETURN QUERY SELECT false, SQLERRM, 0::bigint;
END;
$$ LANGUAGE plpgsql;

-- issue 9: GerarDocumentoAutomatico

-- Gera o manifesto (tipodocumento 23) na filial/unidade do manifesto a partir da coleta informada ou, com
-- diferenciadornumero/serie/numero 0 (pedido agrupador), das coletas ligadas ao pedido psequencia; série, diferenciador
-- e número como os parâmetros da unidade para o manifesto e fnc_sequence. Com pagamento eletrônico de frete na coleta
-- gera também o afretamento (do proprietário do veículo) e pede a busca do valor do vale pedágio pela administradora.
-- Marca as coletas com o manifesto e o pedido (gerardocumentoautomatico) como gerado (2) ou com erro (3), com a mensagem.
-- Um erro não grava nada e volta em erro/mensagem (e exceptioncontext, se não for uma recusa da própria função).
CREATE OR REPLACE FUNCTION fnc_gerar_manifesto_apartir_coleta(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pfilialmanifesto integer, punidademanifesto integer,
    pusuario integer, psequencia bigint)
RETURNS TABLE (erro boolean, mensagem text, exceptioncontext text, mensagemadvertencia text, mensagemerro text,
    mensagemadvertenciaafretamento text, mensagemerroafretamento text, buscarpedagioadministradora boolean,
    categoriaveiculoadministradora integer, grupo integer, empresa integer, filial integer, unidade integer,
    diferenciadornumero integer, serie integer, numero integer) AS $$
DECLARE
    vcoleta coleta%ROWTYPE;
    vveiculo veiculo%ROWTYPE;
    vparametro unidade_parametro%ROWTYPE;
    vnumeroafretamento integer;
    vcodigoadministradora integer;
BEGIN
    erro := false;
    buscarpedagioadministradora := false;
    categoriaveiculoadministradora := 0;
    grupo := pgrupo;
    empresa := pempresa;
    filial := pfilialmanifesto;
    unidade := punidademanifesto;
    BEGIN
        SELECT c.* INTO vcoleta FROM coleta c
         WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade AND c.numeromanifesto IS NULL
           AND ((coalesce(pnumero, 0) <> 0 AND c.diferenciadornumero = pdiferenciadornumero AND c.serie = pserie AND c.numero = pnumero)
             OR (coalesce(pnumero, 0) = 0 AND c.sequenciagerardocumentoautomatico = psequencia))
         ORDER BY c.numero LIMIT 1;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Coleta %/%/%/%/%/%/% (pedido %) não encontrada ou já manifestada.', pgrupo, pempresa, pfilial, punidade,
                pdiferenciadornumero, pserie, pnumero, psequencia USING ERRCODE = 'GD001';
        END IF;

        SELECT v.* INTO vveiculo FROM veiculo v WHERE v.placa = vcoleta.veiculo;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Veículo "%" da coleta % não cadastrado.', coalesce(vcoleta.veiculo, ''), vcoleta.numero USING ERRCODE = 'GD001';
        END IF;

        SELECT u.* INTO vparametro FROM unidade_parametro u
         WHERE u.grupo = pgrupo AND u.empresa = pempresa AND u.filial = pfilialmanifesto AND u.unidade = punidademanifesto AND u.tipodocumento = 23;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Grupo - %, Empresa - %, Filial - %, Unidade - % não possui parâmetros do manifesto.', pgrupo, pempresa,
                pfilialmanifesto, punidademanifesto USING ERRCODE = 'GD001';
        END IF;

        diferenciadornumero := vparametro.diferenciadornumeropadrao;
        serie := CASE WHEN vparametro.utilizarseriedistinta = 1 THEN vparametro.seriepadrao ELSE vcoleta.serie END;
        numero := (SELECT s.sequencia FROM fnc_sequence('manifesto', pgrupo, pempresa, pfilialmanifesto) s);

        IF coalesce(vcoleta.pagamentoeletronicofrete, 0) <> 0 THEN
            IF vveiculo.proprietario IS NULL THEN
                mensagemerroafretamento := format('Veículo %s sem proprietário: afretamento não gerado.', vveiculo.placa);
            ELSE
                vnumeroafretamento := (SELECT s.sequencia FROM fnc_sequence('afretamento', pgrupo, pempresa, pfilialmanifesto) s);
                INSERT INTO afretamento (grupo, empresa, filial, unidade, diferenciadornumero, numero, codigousuario, usuarioemissor)
                VALUES (pgrupo, pempresa, pfilialmanifesto, punidademanifesto, diferenciadornumero, vnumeroafretamento, pusuario, pusuario);

                SELECT p.administradorapef INTO vcodigoadministradora FROM pagamentoeletronicofrete p
                 WHERE p.grupo = pgrupo AND p.empresa = pempresa AND p.sequencia = vcoleta.administradorapef;
                IF vcodigoadministradora IS NULL THEN
                    mensagemadvertenciaafretamento := format('Administradora do pagamento eletrônico de frete %s não encontrada.', coalesce(vcoleta.administradorapef::text, ''));
                END IF;
                buscarpedagioadministradora := true;
                categoriaveiculoadministradora := coalesce(vveiculo.tipoveiculo, 0);
            END IF;
        END IF;

        INSERT INTO manifesto (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, codigousuario, cnpjcpfcodigoveiculo,
            pagamentoeletronicofrete, administradorapef, codigoadministradorapef, trajeto,
            filialafretamento, unidadeafretamento, diferenciadornumeroafretamento, numeroafretamento)
        VALUES (pgrupo, pempresa, pfilialmanifesto, punidademanifesto, diferenciadornumero, serie, numero, pusuario, vveiculo.proprietario,
            vcoleta.pagamentoeletronicofrete, vcoleta.administradorapef, vcodigoadministradora, vcoleta.trajeto,
            CASE WHEN vnumeroafretamento IS NOT NULL THEN pfilialmanifesto END, CASE WHEN vnumeroafretamento IS NOT NULL THEN punidademanifesto END,
            CASE WHEN vnumeroafretamento IS NOT NULL THEN diferenciadornumero END, vnumeroafretamento);

        UPDATE coleta c SET filialmanifesto = pfilialmanifesto, unidademanifesto = punidademanifesto,
               diferenciadornumeromanifesto = fnc_gerar_manifesto_apartir_coleta.diferenciadornumero,
               seriemanifesto = fnc_gerar_manifesto_apartir_coleta.serie, numeromanifesto = fnc_gerar_manifesto_apartir_coleta.numero
         WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade AND c.numeromanifesto IS NULL
           AND ((coalesce(pnumero, 0) <> 0 AND c.diferenciadornumero = pdiferenciadornumero AND c.serie = pserie AND c.numero = pnumero)
             OR (coalesce(pnumero, 0) = 0 AND c.sequenciagerardocumentoautomatico = psequencia));

        mensagem := format('Manifesto %s/%s/%s/%s/%s/%s/%s gerado da coleta.', pgrupo, pempresa, pfilialmanifesto, punidademanifesto, diferenciadornumero, serie, numero);
    EXCEPTION
        WHEN SQLSTATE 'GD001' THEN
            erro := true;
            mensagem := SQLERRM;
        WHEN OTHERS THEN
            erro := true;
            mensagem := SQLERRM;
            GET STACKED DIAGNOSTICS exceptioncontext = PG_EXCEPTION_CONTEXT;
    END;

    IF erro THEN
        diferenciadornumero := 0; serie := 0; numero := 0;
        mensagemadvertencia := NULL; mensagemerro := NULL; mensagemadvertenciaafretamento := NULL; mensagemerroafretamento := NULL;
        buscarpedagioadministradora := false;
    END IF;

    UPDATE gerardocumentoautomatico g SET situacao = CASE WHEN erro THEN 3 ELSE 2 END,
           mensagem = concat_ws(E'\n', fnc_gerar_manifesto_apartir_coleta.mensagem, mensagemerroafretamento, mensagemadvertenciaafretamento)
     WHERE g.sequencia = psequencia;

    RETURN NEXT;
END;
$$ LANGUAGE plpgsql;

-- Grupo, empresa e filial de quem guardou o XML da chave de acesso (o destinatário, em xmldocumentoeletronico) e a unidade
-- de importação da nota fiscal de entrada dos parâmetros da manifestação do destinatário (1 sem parâmetro).
CREATE OR REPLACE FUNCTION fnc_chaveacesso_buscargefu(pchaveacesso varchar)
RETURNS TABLE (erro boolean, mensagem text, grupo integer, empresa integer, filial integer, unidade integer) AS $$
BEGIN
    SELECT x.grupo, x.empresa, x.filial INTO grupo, empresa, filial FROM xmldocumentoeletronico x
     WHERE x.chaveacesso = pchaveacesso ORDER BY x.sequencia DESC LIMIT 1;
    IF NOT FOUND THEN
        erro := true;
        mensagem := format('Chave de acesso %s não encontrada: grupo, empresa, filial e unidade não determinados.', pchaveacesso);
        RETURN NEXT;
        RETURN;
    END IF;
    SELECT p.unidadeimportacaonotafiscalentrada INTO unidade FROM manifestacaodestinatario_parametro p
     WHERE p.grupo = fnc_chaveacesso_buscargefu.grupo AND p.empresa = fnc_chaveacesso_buscargefu.empresa AND p.filial = fnc_chaveacesso_buscargefu.filial;
    unidade := coalesce(unidade, 1);
    erro := false;
    RETURN NEXT;
END;
$$ LANGUAGE plpgsql;

-- Ação BUSCAR: gera a nota fiscal de entrada (tipodocumento 1) na grupo/empresa/filial/unidade a partir do XML da NF-e guardado
-- em xmldocumentoeletronico (série, número, emitente e emissão do XML). Já gerada: erro com a série/número dela. Outro erro:
-- nada gravado, erro/mensagem/exceptioncontext. psequencia (do item de quem chama) só entra na mensagem.
CREATE OR REPLACE FUNCTION fnc_dratevioi_notafiscalentrada_buscarxml(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pchaveacesso varchar, pcodigousuario integer, pacao varchar, psequencia bigint)
RETURNS TABLE (erro boolean, mensagem text, exceptioncontext text, grupo integer, empresa integer, serie integer, numero integer,
    cnpjcpfcodigo varchar, dtemissao timestamp) AS $$
DECLARE
    vxml xml;
    vns text[] := ARRAY[ARRAY['n', 'http://www.portalfiscal.inf.br/nfe']];
BEGIN
    erro := false;
    grupo := pgrupo;
    empresa := pempresa;
    BEGIN
        IF pacao IS DISTINCT FROM 'BUSCAR' THEN
            RAISE EXCEPTION 'Ação % não tratada.', pacao USING ERRCODE = 'GD001';
        END IF;

        SELECT n.serie, n.numero, n.cnpjcpfcodigoemissor, n.dtemissao INTO serie, numero, cnpjcpfcodigo, dtemissao
          FROM notafiscalentrada n WHERE n.grupo = pgrupo AND n.empresa = pempresa AND n.chaveacesso = pchaveacesso LIMIT 1;
        IF FOUND THEN
            RAISE EXCEPTION 'Nota fiscal de entrada %/% de % da chave de acesso % já gerada.', serie, numero, cnpjcpfcodigo, pchaveacesso USING ERRCODE = 'GD001';
        END IF;

        SELECT x.conteudoxml::xml INTO vxml FROM xmldocumentoeletronico x
         WHERE x.chaveacesso = pchaveacesso AND x.conteudoxml IS NOT NULL ORDER BY x.sequencia DESC LIMIT 1;
        IF vxml IS NULL THEN
            RAISE EXCEPTION 'XML da chave de acesso % não encontrado.', pchaveacesso USING ERRCODE = 'GD001';
        END IF;

        serie := ((xpath('//n:infNFe/n:ide/n:serie/text()', vxml, vns))[1])::text::integer;
        numero := ((xpath('//n:infNFe/n:ide/n:nNF/text()', vxml, vns))[1])::text::integer;
        cnpjcpfcodigo := coalesce(((xpath('//n:infNFe/n:emit/n:CNPJ/text()', vxml, vns))[1])::text, ((xpath('//n:infNFe/n:emit/n:CPF/text()', vxml, vns))[1])::text);
        dtemissao := left(coalesce(((xpath('//n:infNFe/n:ide/n:dhEmi/text()', vxml, vns))[1])::text, ((xpath('//n:infNFe/n:ide/n:dEmi/text()', vxml, vns))[1])::text), 19)::timestamp;

        INSERT INTO notafiscalentrada (grupo, empresa, filial, unidade, cnpjcpfcodigoemissor, diferenciadornumero, serie, numero, chaveacesso, dtemissao, codigousuario)
        VALUES (pgrupo, pempresa, pfilial, punidade, cnpjcpfcodigo, 0, serie, numero, pchaveacesso, dtemissao, pcodigousuario);

        mensagem := format('Nota fiscal de entrada %s/%s de %s gerada da chave de acesso %s (item %s).', serie, numero, cnpjcpfcodigo, pchaveacesso, psequencia);
    EXCEPTION
        WHEN SQLSTATE 'GD001' THEN
            erro := true;
            mensagem := SQLERRM;
        WHEN OTHERS THEN
            erro := true;
            mensagem := SQLERRM;
            GET STACKED DIAGNOSTICS exceptioncontext = PG_EXCEPTION_CONTEXT;
            serie := NULL; numero := NULL; cnpjcpfcodigo := NULL; dtemissao := NULL;
    END;
    RETURN NEXT;
END;
$$ LANGUAGE plpgsql;

-- Exclui a nota fiscal de entrada da chave de acesso do item da fila e marca o item como excluído (situacaoexcluir 3).
CREATE OR REPLACE FUNCTION fnc_xmlemissaonotafiscalentrada_processar_exclusao(pcodigousuario integer, psequencia bigint)
RETURNS TABLE (erro boolean, mensagem text) AS $$
DECLARE
    vchaveacesso varchar;
    vnota text;
BEGIN
    SELECT x.chaveacesso INTO vchaveacesso FROM xmlemissaonotafiscalentrada x WHERE x.sequencia = psequencia;
    IF NOT FOUND THEN
        erro := true;
        mensagem := format('Item %s da fila de notas fiscais de entrada não encontrado.', psequencia);
        RETURN NEXT;
        RETURN;
    END IF;

    DELETE FROM notafiscalentrada n WHERE n.chaveacesso = vchaveacesso
    RETURNING format('%s/%s de %s', n.serie, n.numero, n.cnpjcpfcodigoemissor) INTO vnota;
    IF vnota IS NULL THEN
        erro := true;
        mensagem := format('Nota fiscal de entrada da chave de acesso %s não encontrada para exclusão.', vchaveacesso);
        RETURN NEXT;
        RETURN;
    END IF;

    erro := false;
    mensagem := format('Nota fiscal de entrada %s da chave de acesso %s excluída pelo usuário %s.', vnota, vchaveacesso, pcodigousuario);
    UPDATE xmlemissaonotafiscalentrada x SET situacaoexcluir = 3, mensagem = fnc_xmlemissaonotafiscalentrada_processar_exclusao.mensagem
     WHERE x.sequencia = psequencia;
    RETURN NEXT;
END;
$$ LANGUAGE plpgsql;

-- issue 10: ImportaNotaFiscalSimples

-- Marcador (hodômetro) anterior do veículo: o da sua última nota fiscal simples com marcador emitida até a data,
-- fora a nota informada (grupo, empresa, filial, unidade, diferenciador, sequência). Sem nota anterior, NULL.
CREATE OR REPLACE FUNCTION fnc_busca_marcador_veiculo(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadorsequencia integer, psequencia integer, pveiculo varchar, pdtemissao timestamp)
RETURNS TABLE (marcadoranterior numeric) AS $$
BEGIN
    RETURN QUERY
    SELECT (SELECT n.marcador FROM notafiscalsimples n
            WHERE n.veiculo = pveiculo AND n.marcador IS NOT NULL AND n.dtemissao <= pdtemissao
              AND NOT (n.grupo = pgrupo AND n.empresa = pempresa AND n.filial = pfilial AND n.unidade = punidade
                       AND n.diferenciadorsequencia = pdiferenciadorsequencia AND n.sequencia = psequencia)
            ORDER BY n.dtemissao DESC, n.marcador DESC
            LIMIT 1);
END;
$$ LANGUAGE plpgsql;

-- Consumo do abastecimento da nota: quilômetros desde o marcador anterior do veículo, média (km por unidade
-- abastecida) e quanto ela é, em percentual, da média de consumo de fábrica do veículo.
CREATE OR REPLACE FUNCTION fnc_calcula_notaFiscalsimplesinterna(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadorsequencia integer, psequencia integer, pveiculo varchar, pdtemissao timestamp, pquantidade numeric,
    pmediaconsumofabrica numeric, pmarcador numeric)
RETURNS TABLE (kmpercorrido numeric, mediaconsumo numeric, percentualmediafabrica numeric) AS $$
DECLARE
    vkm numeric;
BEGIN
    SELECT pmarcador - m.marcadoranterior INTO vkm
    FROM fnc_busca_marcador_veiculo(pgrupo, pempresa, pfilial, punidade, pdiferenciadorsequencia, psequencia, pveiculo, pdtemissao) m;
    RETURN QUERY
    SELECT vkm, round(vkm / NULLIF(pquantidade, 0), 4), round(vkm / NULLIF(pquantidade, 0) / NULLIF(pmediaconsumofabrica, 0) * 100, 2);
END;
$$ LANGUAGE plpgsql;

-- Valores da nota devidos ao fornecedor: o desconto e o valor a pagar da pré-nota, na moeda padrão (pelo valor do câmbio).
CREATE OR REPLACE FUNCTION fnc_calcula_notafiscalsimplesexterna(pidprenota bigint, pvalormoeda numeric)
RETURNS TABLE (valordesconto numeric, valorapagar numeric) AS $$
BEGIN
    RETURN QUERY
    SELECT round(COALESCE(p.valordesconto, 0) * pvalormoeda, 2), round(p.valorapagar * pvalormoeda, 2)
    FROM pre_notafiscalsimples p
    WHERE p.id = pidprenota;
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
    SELECT pgrupo, pempresa, s.sequencia, 6, 1, 1, 0, now(), pfilial, punidade, vdif, vserie, vnumero, pfilial, punidade
    FROM fnc_sequence('averbacaoseguro', pgrupo, pempresa, 0) s;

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
        SELECT pgrupo, pempresa, s.sequencia, 6, 2, 1, 0, now(), pfilial, punidade, pdiferenciadornumero, pserie, pnumero, pfilial, punidade
        FROM fnc_sequence('averbacaoseguro', pgrupo, pempresa, 0) s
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
