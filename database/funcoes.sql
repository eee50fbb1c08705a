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

-- CleanService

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

-- GerarDocumentoAutomatico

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

-- ImportaNotaFiscalSimples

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

-- ProcessarNumeracao
-- Um número acima de 1000000 é provisório; a troca dá ao documento o próximo número definitivo da unidade (o maior
-- número até 1000000 do mesmo diferenciador e série, mais um). Tabela de cada tipodocumento: 6 conhecimento,
-- 10 notafiscalservico, 12 notafiscalsaida (chave com o CNPJ do emissor), 23 manifesto, 24 afretamento (sem série).

-- Tabela dos documentos do tipo.
CREATE OR REPLACE FUNCTION fnc_documento_tabela(ptipodocumento integer)
RETURNS text AS $$
DECLARE
    vtabela text := CASE ptipodocumento WHEN 6 THEN 'conhecimento' WHEN 10 THEN 'notafiscalservico' WHEN 12 THEN 'notafiscalsaida'
        WHEN 23 THEN 'manifesto' WHEN 24 THEN 'afretamento' END;
BEGIN
    IF vtabela IS NULL THEN
        RAISE EXCEPTION 'Tipo de documento % não tem numeração.', ptipodocumento;
    END IF;
    RETURN vtabela;
END;
$$ LANGUAGE plpgsql IMMUTABLE;

-- Filtro dos documentos do tipo na unidade: $1 grupo, $2 empresa, $3 filial, $4 unidade, $5 diferenciador, $6 série, $7 CNPJ do emissor.
CREATE OR REPLACE FUNCTION fnc_documento_chave(ptipodocumento integer)
RETURNS text AS $$
BEGIN
    RETURN 'grupo = $1 AND empresa = $2 AND filial = $3 AND unidade = $4 AND diferenciadornumero = $5'
        || CASE WHEN ptipodocumento = 24 THEN '' ELSE ' AND serie = $6' END
        || CASE WHEN ptipodocumento = 12 THEN ' AND cnpjcpfcodigoemissor = $7' ELSE '' END;
END;
$$ LANGUAGE plpgsql IMMUTABLE;

-- Dados da tela de impressão: diferenciador padrão da unidade, CNPJ do emissor (o informado ou o da filial), a faixa dos
-- números provisórios a imprimir e o próximo número definitivo; mensagem quando não há o que imprimir.
CREATE OR REPLACE FUNCTION fnc_busca_dados_imprimir(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pcnpjcpfcodigo varchar, pdtemissao timestamp, poperacao varchar,
    pnumerocontroleformulario integer, pcodigousuario integer)
RETURNS TABLE (mensagem text, diferenciadornumeropadrao_unidade_parametro integer, cnpjcpfcodigoempresafilial varchar, numeroinicialaserimpresso_tela integer,
    numerofinalaserimpresso_tela integer, numeroinicial_tela integer, numerocontroleformulario_tela integer) AS $$
DECLARE
    vparametro unidade_parametro%ROWTYPE;
    vcnpj varchar;
    vinicial integer;
    vfinal integer;
    vproximo integer;
BEGIN
    SELECT * INTO vparametro FROM unidade_parametro u
    WHERE u.grupo = pgrupo AND u.empresa = pempresa AND u.filial = pfilial AND u.unidade = punidade AND u.tipodocumento = ptipodocumento;
    IF NOT FOUND THEN
        RETURN QUERY SELECT format('Unidade %s.%s.%s.%s não possui parâmetros do tipo de documento %s.', pgrupo, pempresa, pfilial, punidade, ptipodocumento), NULL::integer, NULL::varchar, NULL::integer, NULL::integer, 0, NULL::integer;
        RETURN;
    END IF;
    vcnpj := coalesce(pcnpjcpfcodigo, (SELECT f.cnpj FROM filial f WHERE f.grupo = pgrupo AND f.empresa = pempresa AND f.codigo = pfilial));

    EXECUTE format('SELECT min(numero), max(numero) FROM %I WHERE %s AND numero > 1000000', fnc_documento_tabela(ptipodocumento), fnc_documento_chave(ptipodocumento))
        INTO vinicial, vfinal USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, vcnpj;
    IF vinicial IS NULL THEN
        RETURN QUERY SELECT 'Não há documento com número provisório para imprimir.'::text, NULL::integer, NULL::varchar, NULL::integer, NULL::integer, 0, NULL::integer;
        RETURN;
    END IF;

    EXECUTE format('SELECT coalesce(max(numero), 0) + 1 FROM %I WHERE %s AND numero <= 1000000', fnc_documento_tabela(ptipodocumento), fnc_documento_chave(ptipodocumento))
        INTO vproximo USING pgrupo, pempresa, pfilial, punidade, vparametro.diferenciadornumeropadrao, pserie, vcnpj;

    RETURN QUERY SELECT NULL::text, vparametro.diferenciadornumeropadrao, vcnpj, vinicial, vfinal, vproximo, NULL::integer;
END;
$$ LANGUAGE plpgsql;

-- Verifica a impressão da faixa: há documentos provisórios nela e os números definitivos que receberão estão livres.
CREATE OR REPLACE FUNCTION fnc_verifica_dados_imprimir(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pcnpjcpfcodigo varchar, pdtemissao timestamp, pcodigousuario integer,
    pnumeroinicialaserimpresso integer, pnumerofinalaserimpresso integer, poperacao varchar, pnumerocontroleformulario integer,
    pnumeroinicial integer, pfiltrarsituacao integer)
RETURNS TABLE (mensagem text) AS $$
DECLARE
    vtabela text := fnc_documento_tabela(ptipodocumento);
    vchave text := fnc_documento_chave(ptipodocumento);
    vquantidade integer;
    vusados integer;
BEGIN
    EXECUTE format('SELECT count(*) FROM %I WHERE %s AND numero > 1000000 AND numero BETWEEN $8 AND $9', vtabela, vchave) INTO vquantidade
        USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, pnumeroinicialaserimpresso, pnumerofinalaserimpresso;
    IF vquantidade = 0 THEN
        RETURN QUERY SELECT 'Não há documento com número provisório na faixa a imprimir.'::text;
        RETURN;
    END IF;
    IF pnumeroinicial < 1 OR pnumeroinicial + vquantidade - 1 > 1000000 THEN
        RETURN QUERY SELECT format('Número inicial %s fora da numeração definitiva.', pnumeroinicial);
        RETURN;
    END IF;
    EXECUTE format('SELECT count(*) FROM %I WHERE %s AND numero BETWEEN $8 AND $9', vtabela, vchave) INTO vusados
        USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, pnumeroinicial, pnumeroinicial + vquantidade - 1;
    IF vusados > 0 THEN
        RETURN QUERY SELECT format('Números definitivos de %s a %s já utilizados na unidade.', pnumeroinicial, pnumeroinicial + vquantidade - 1);
        RETURN;
    END IF;
    RETURN QUERY SELECT NULL::text;
END;
$$ LANGUAGE plpgsql;

-- Números definitivos que os conhecimentos provisórios da faixa receberão, na ordem; erro se um deles já é de outro conhecimento.
CREATE OR REPLACE FUNCTION fnc_conhecimento_busca_numero(pgrupo integer, pempresa integer, pfilial integer, punidade integer, pdiferenciadornumero integer,
    pserie integer, pcodigousuario integer, pnumeroinicial integer, pnumeroinicialaserimpresso integer, pnumerofinalaserimpresso integer)
RETURNS TABLE (numeroprovisorio integer, numerodefinitivo integer) AS $$
DECLARE
    vlinha record;
BEGIN
    FOR vlinha IN
        SELECT c.numero, (pnumeroinicial + row_number() OVER (ORDER BY c.numero) - 1)::integer AS definitivo FROM conhecimento c
        WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade AND c.diferenciadornumero = pdiferenciadornumero
          AND c.serie = pserie AND c.numero > 1000000 AND c.numero BETWEEN pnumeroinicialaserimpresso AND pnumerofinalaserimpresso
        ORDER BY c.numero
    LOOP
        IF EXISTS (SELECT 1 FROM conhecimento c WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade
                   AND c.diferenciadornumero = pdiferenciadornumero AND c.serie = pserie AND c.numero = vlinha.definitivo) THEN
            RAISE EXCEPTION 'O número % do conhecimento já está em uso na unidade %.%.%.%.', vlinha.definitivo, pgrupo, pempresa, pfilial, punidade;
        END IF;
        numeroprovisorio := vlinha.numero;
        numerodefinitivo := vlinha.definitivo;
        RETURN NEXT;
    END LOOP;
END;
$$ LANGUAGE plpgsql;

-- Inclui o documento eletrônico no lote a transmitir (situacao 1) da unidade que ainda tem lugar (quantidade de documentos do
-- lote da unidade_parametro, normal ou de contingência), ou num lote novo; a chave de acesso segue o leiaute da SEFAZ
-- (cUF da UF da filial, AAMM, CNPJ do emissor, modelo 57 CT-e / 55 NF-e / 58 MDF-e ou o próprio tipo, série, número,
-- tipo de emissão 1 ou a modalidade de contingência, código numérico e dígito módulo 11).
CREATE OR REPLACE FUNCTION fnc_cte_documentoeletronicolote_insert(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pcnpjcpfcodigoemissor varchar, pcodigousuario integer)
RETURNS TABLE (uf varchar, numerolote bigint, chaveacesso varchar) AS $$
#variable_conflict use_column
DECLARE
    vcodigosuf text := 'RO11AC12AM13RR14PA15AP16TO17MA21PI22CE23RN24PB25PE26AL27SE28BA29MG31ES32RJ33SP35PR41SC42RS43MS50MT51GO52DF53';
    vparametro unidade_parametro%ROWTYPE;
    vfilial filial%ROWTYPE;
    vchave text;
    vsoma integer := 0;
    vpeso integer := 2;
    vlote bigint;
    vquantidade integer;
BEGIN
    SELECT * INTO vparametro FROM unidade_parametro u
    WHERE u.grupo = pgrupo AND u.empresa = pempresa AND u.filial = pfilial AND u.unidade = punidade AND u.tipodocumento = ptipodocumento;
    SELECT * INTO vfilial FROM filial f WHERE f.grupo = pgrupo AND f.empresa = pempresa AND f.codigo = pfilial;
    IF vfilial.uf IS NULL OR position(upper(vfilial.uf) IN vcodigosuf) = 0 THEN
        RAISE EXCEPTION 'Filial %.%.% sem UF válida: o documento eletrônico não pode ir para o lote.', pgrupo, pempresa, pfilial;
    END IF;

    vchave := substr(vcodigosuf, position(upper(vfilial.uf) IN vcodigosuf) + 2, 2) || to_char(now(), 'YYMM')
        || right(lpad(regexp_replace(coalesce(pcnpjcpfcodigoemissor, vfilial.cnpj, ''), '\D', '', 'g'), 14, '0'), 14)
        || CASE ptipodocumento WHEN 6 THEN '57' WHEN 12 THEN '55' WHEN 142 THEN '58' ELSE lpad(ptipodocumento::text, 2, '0') END
        || lpad(coalesce(pserie, 0)::text, 3, '0') || lpad(pnumero::text, 9, '0')
        || CASE WHEN vparametro.contingenciadocumentoeletronico = 1 THEN coalesce(vparametro.modalidadecontingencia, 2) ELSE 1 END::text
        || lpad(floor(random() * 100000000)::bigint::text, 8, '0');
    FOR i IN REVERSE 43..1 LOOP
        vsoma := vsoma + substr(vchave, i, 1)::integer * vpeso;
        vpeso := CASE WHEN vpeso = 9 THEN 2 ELSE vpeso + 1 END;
    END LOOP;
    vchave := vchave || CASE WHEN vsoma % 11 < 2 THEN 0 ELSE 11 - vsoma % 11 END::text;

    vquantidade := CASE WHEN vparametro.contingenciadocumentoeletronico = 1 THEN coalesce(vparametro.quantidadedocumentosloteemissaocontingencia, 1)
        ELSE coalesce(vparametro.quantidadedocumentosloteemissaonormal, 1) END;
    SELECT l.numerolote INTO vlote FROM documentoeletronicolote l
    WHERE l.grupo = pgrupo AND l.empresa = pempresa AND l.uf = vfilial.uf AND l.tipodocumento = ptipodocumento AND l.filial = pfilial AND l.unidade = punidade
      AND l.situacao = 1
      AND (SELECT count(*) FROM documentoeletronicolote_documento d WHERE d.grupo = l.grupo AND d.empresa = l.empresa AND d.uf = l.uf
           AND d.tipodocumento = l.tipodocumento AND d.numerolote = l.numerolote) < vquantidade
    ORDER BY l.numerolote LIMIT 1;
    IF vlote IS NULL THEN
        SELECT s.sequencia INTO vlote FROM fnc_sequence('documentoeletronicolote', pgrupo, pempresa, 0) s;
        INSERT INTO documentoeletronicolote (grupo, empresa, uf, tipodocumento, numerolote, filial, unidade, situacao, usuario)
        VALUES (pgrupo, pempresa, vfilial.uf, ptipodocumento, vlote, pfilial, punidade, 1, pcodigousuario);
    END IF;

    INSERT INTO documentoeletronicolote_documento (grupo, empresa, uf, tipodocumento, numerolote, chaveacesso, situacao, filialdocumento, unidadedocumento,
        diferenciadornumerodocumento, seriedocumento, numerosequenciadocumento, cnpjcpfcodigoemissordocumento)
    VALUES (pgrupo, pempresa, vfilial.uf, ptipodocumento, vlote, vchave, 1, pfilial, punidade, pdiferenciadornumero, pserie, pnumero, pcnpjcpfcodigoemissor);

    RETURN QUERY SELECT vfilial.uf, vlote, vchave::varchar;
END;
$$ LANGUAGE plpgsql;

-- A troca: os documentos provisórios da faixa recebem, na ordem, os números definitivos a partir do número inicial; a averbação
-- do documento (e, no afretamento, o manifesto que o aponta) seguem o número novo; o documento eletrônico vai para o lote.
-- Devolve o primeiro e o último número dado, ou 0 e 0 quando nada pôde ser trocado (número definitivo fora da faixa ou já usado).
CREATE OR REPLACE FUNCTION fnc_troca_numeros_documentos_na_impressao(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pcnpjcpfcodigo varchar, pdtemissao timestamp, pnumeroinicialaserimpresso integer,
    pnumerofinalaserimpresso integer, pcodigousuario integer, pnumeroinicial integer, pfiltrarsituacao integer)
RETURNS TABLE (numeroinicialaserretornado integer, numerofinalaserretornado integer) AS $$
DECLARE
    vtabela text := fnc_documento_tabela(ptipodocumento);
    vchave text := fnc_documento_chave(ptipodocumento);
    vparametro unidade_parametro%ROWTYPE;
    vnumero integer;
    vnovo integer := pnumeroinicial;
    vprimeiro integer := 0;
    vultimo integer := 0;
    vusado integer;
    vchaveacesso varchar;
BEGIN
    SELECT * INTO vparametro FROM unidade_parametro u
    WHERE u.grupo = pgrupo AND u.empresa = pempresa AND u.filial = pfilial AND u.unidade = punidade AND u.tipodocumento = ptipodocumento;

    FOR vnumero IN EXECUTE format('SELECT numero FROM %I WHERE %s AND numero > 1000000 AND numero BETWEEN $8 AND $9 ORDER BY numero', vtabela, vchave)
        USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, pnumeroinicialaserimpresso, pnumerofinalaserimpresso
    LOOP
        EXECUTE format('SELECT count(*) FROM %I WHERE %s AND numero = $8', vtabela, vchave) INTO vusado
            USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, vnovo;
        IF vnovo IS NULL OR vnovo < 1 OR vnovo > 1000000 OR vusado > 0 THEN
            RETURN QUERY SELECT 0, 0;
            RETURN;
        END IF;
        EXECUTE format('UPDATE %I SET numero = $8 WHERE %s AND numero = $9', vtabela, vchave)
            USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, vnovo, vnumero;

        UPDATE averbacaoseguro a SET numerodocumento = vnovo
        WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.tipodocumento = ptipodocumento AND a.filialdocumento = pfilial AND a.unidadedocumento = punidade
          AND a.diferenciadornumerodocumento = pdiferenciadornumero AND a.seriedocumento IS NOT DISTINCT FROM pserie AND a.numerodocumento = vnumero;
        IF ptipodocumento = 24 THEN
            UPDATE manifesto m SET numeroafretamento = vnovo
            WHERE m.grupo = pgrupo AND m.empresa = pempresa AND m.filialafretamento = pfilial AND m.unidadeafretamento = punidade
              AND m.diferenciadornumeroafretamento = pdiferenciadornumero AND m.numeroafretamento = vnumero;
        END IF;

        IF vparametro.emitirdocumentoeletronico = 1 THEN
            SELECT l.chaveacesso INTO vchaveacesso
            FROM fnc_cte_documentoeletronicolote_insert(ptipodocumento, pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, vnovo, pcnpjcpfcodigo, pcodigousuario) l;
            IF ptipodocumento = 6 THEN
                UPDATE conhecimento c SET chaveacessocte = vchaveacesso
                WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade AND c.diferenciadornumero = pdiferenciadornumero
                  AND c.serie = pserie AND c.numero = vnovo;
            END IF;
        END IF;

        IF vprimeiro = 0 THEN
            vprimeiro := vnovo;
        END IF;
        vultimo := vnovo;
        vnovo := vnovo + 1;
    END LOOP;

    RETURN QUERY SELECT vprimeiro, vultimo;
END;
$$ LANGUAGE plpgsql;

-- Faturas (não canceladas) do documento impresso; só o conhecimento (6) e a nota fiscal de serviço (10) apontam a sua fatura.
CREATE OR REPLACE FUNCTION fnc_busca_faturas_documentos(pgrupo integer, pempresa integer, pfilial integer, punidade integer, pdiferenciadornumero integer,
    pserie integer, pnumero integer, ptipodocumento integer, pcnpjcpfcodigo varchar, pdtemissao timestamp)
RETURNS TABLE (grupo integer, empresa integer, filial integer, unidade integer, sequencia integer, composicao integer) AS $$
BEGIN
    RETURN QUERY EXECUTE format('SELECT f.grupo, f.empresa, f.filial, f.unidade, f.sequencia, f.composicao FROM fatura f WHERE f.dtcancelamento IS NULL'
        || ' AND (f.grupo, f.empresa, f.filial, f.unidade, f.sequencia) IN (SELECT grupo, empresa, filialfatura, unidadefatura, sequenciafatura FROM %I WHERE %s AND numero = $8)',
        CASE WHEN ptipodocumento IN (6, 10) THEN fnc_documento_tabela(ptipodocumento) END, fnc_documento_chave(ptipodocumento))
        USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pcnpjcpfcodigo, pnumero;
END;
$$ LANGUAGE plpgsql;

-- Rateio do documento emitido automaticamente: devolve os documentos cujo número provisório deve ser trocado (o próprio
-- conhecimento ou nota fiscal de serviço), ou o erro que impede a troca e se a transação deve ser desfeita.
-- tipolog como o log do documento automático: 1 sucesso, 2 erro, 3 advertência.
CREATE OR REPLACE FUNCTION fnc_cte_automatico_ratear(ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumero integer, pcodigousuario integer)
RETURNS TABLE (erro boolean, efetuarrollback boolean, mensagem text, tipolog integer, tipodocumento integer, grupo integer, empresa integer, filial integer,
    unidade integer, diferenciadornumero integer, serie integer, numero integer) AS $$
DECLARE
    vexiste integer := 0;
    verro boolean := true;
    vrollback boolean := true;
    vmensagem text;
    vtipolog integer := 3;
BEGIN
    IF ptipodocumento IN (6, 10) THEN
        EXECUTE format('SELECT count(*) FROM %I WHERE %s AND numero = $8', fnc_documento_tabela(ptipodocumento), fnc_documento_chave(ptipodocumento)) INTO vexiste
            USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, NULL::varchar, pnumero;
    END IF;

    IF vexiste = 0 THEN
        vmensagem := 'Documento não encontrado para o rateio.';
        vtipolog := 2;
    ELSIF ptipodocumento = 6 AND EXISTS (SELECT 1 FROM conhecimento c WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.filial = pfilial AND c.unidade = punidade
            AND c.diferenciadornumero = pdiferenciadornumero AND c.serie = pserie AND c.numero = pnumero AND c.dtcancelamento IS NOT NULL) THEN
        vmensagem := 'Conhecimento cancelado: o rateio não pode trocar o seu número.';
    ELSIF pnumero <= 1000000 THEN
        vmensagem := 'Documento já possui número definitivo.';
        vrollback := false;
    ELSE
        vmensagem := 'Documento rateado para a troca do número provisório pelo definitivo.';
        verro := false;
        vrollback := false;
        vtipolog := 1;
    END IF;

    RETURN QUERY SELECT verro, vrollback, vmensagem, vtipolog, ptipodocumento, pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, pnumero;
END;
$$ LANGUAGE plpgsql;

-- Inclui a averbação de seguro (a averbar, situacao 1) de cada documento da faixa de números que ainda não tem a do evento.
CREATE OR REPLACE FUNCTION fnc_averbacaoseguro_incluir(pevento integer, ptipodocumento integer, pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdiferenciadornumero integer, pserie integer, pnumeroinicial integer, pnumerofinal integer, pcodigousuario integer, ptipoinclusao integer)
RETURNS TABLE (sequencia bigint) AS $$
DECLARE
    vnumero integer;
    vsequencia bigint;
BEGIN
    FOR vnumero IN EXECUTE format('SELECT numero FROM %I WHERE %s AND numero BETWEEN $8 AND $9 ORDER BY numero', fnc_documento_tabela(ptipodocumento), fnc_documento_chave(ptipodocumento))
        USING pgrupo, pempresa, pfilial, punidade, pdiferenciadornumero, pserie, NULL::varchar, pnumeroinicial, pnumerofinal
    LOOP
        CONTINUE WHEN EXISTS (SELECT 1 FROM averbacaoseguro a WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.evento = pevento AND a.tipodocumento = ptipodocumento
            AND a.filialdocumento = pfilial AND a.unidadedocumento = punidade AND a.diferenciadornumerodocumento = pdiferenciadornumero
            AND a.seriedocumento IS NOT DISTINCT FROM pserie AND a.numerodocumento = vnumero);
        SELECT s.sequencia INTO vsequencia FROM fnc_sequence('averbacaoseguro', pgrupo, pempresa, 0) s;
        INSERT INTO averbacaoseguro (grupo, empresa, sequencia, tipodocumento, evento, situacao, qtdtentativatransmissao, dtinc, filialdocumento, unidadedocumento,
            diferenciadornumerodocumento, seriedocumento, numerodocumento, filialaverbacao, unidadeaverbacao)
        VALUES (pgrupo, pempresa, vsequencia, ptipodocumento, pevento, 1, 0, now(), pfilial, punidade, pdiferenciadornumero, pserie, vnumero, pfilial, punidade);
        sequencia := vsequencia;
        RETURN NEXT;
    END LOOP;
END;
$$ LANGUAGE plpgsql;

-- XmlDistribuicao
-- XML do documento eletrônico guardado em xmldocumentoeletronico (a tabela em que o XML importado ou baixado é gravado).
-- ptipo 1: o XML de autorização como foi gravado (o processado, com o protocolo: pformato 'PROC' ou nenhum dá o mesmo).
-- ptipo 2: o XML do evento de cancelamento, montado com o cancelamento gravado no documento (dtcancelamento,
-- numeroprotocolocancelamento, motivocancelamento); o documento tem um só cancelamento, psequenciaevento não escolhe outro.
-- Sem XML gravado (ou, no tipo 2, documento não cancelado): nenhuma linha.
CREATE OR REPLACE FUNCTION fnc_documentoeletronico_exportarxml(ptipodocumento integer, pchaveacesso varchar, ptipo integer,
    psequenciaevento bigint DEFAULT NULL, pformato varchar DEFAULT NULL)
RETURNS TABLE (conteudoxml text) AS $$
DECLARE
    vmodelo varchar := CASE ptipodocumento WHEN 6 THEN 'CTe' WHEN 142 THEN 'MDFe' ELSE 'NFe' END;
BEGIN
    IF ptipo = 1 THEN
        RETURN QUERY
        SELECT x.conteudoxml FROM xmldocumentoeletronico x
        WHERE x.tipodocumento = ptipodocumento AND x.chaveacesso = pchaveacesso AND x.conteudoxml IS NOT NULL
        ORDER BY x.dtinc DESC LIMIT 1;
    ELSIF ptipo = 2 THEN
        RETURN QUERY
        SELECT '<procEvento' || vmodelo || ' xmlns="http://www.portalfiscal.inf.br/' || lower(vmodelo) || '" versao="3.00"><evento' || vmodelo
            || '><infEvento><ch' || vmodelo || '>' || x.chaveacesso || '</ch' || vmodelo || '>'
            || xmlforest('110111' AS "tpEvento", to_char(x.dtcancelamento, 'YYYY-MM-DD"T"HH24:MI:SS') AS "dhEvento")::text
            || xmlelement(name "detEvento", xmlforest('Cancelamento' AS "descEvento", x.numeroprotocolocancelamento AS "nProt", x.motivocancelamento AS "xJust"))::text
            || '</infEvento></evento' || vmodelo || '></procEvento' || vmodelo || '>'
        FROM xmldocumentoeletronico x
        WHERE x.tipodocumento = ptipodocumento AND x.chaveacesso = pchaveacesso AND x.dtcancelamento IS NOT NULL
        ORDER BY x.dtinc DESC LIMIT 1;
    END IF;
END;
$$ LANGUAGE plpgsql;

-- IDEE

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
    RETURN QUERY SELECT true, SQLERRM, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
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
    RETURN QUERY SELECT true, SQLERRM, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int, NULL::int;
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

-- DocumentoEletronico
-- Mensagem de retorno da administradora de PEF seguida da explicação do código (pef_mensagemauxiliar), quando houver.
CREATE OR REPLACE FUNCTION fnc_pef_mensagemauxiliar(padministradorapef integer, pcodigomensagem varchar, pmensagem text)
RETURNS TABLE (mensagem text) AS $$
BEGIN
    RETURN QUERY
    SELECT concat_ws(E'\n', pmensagem, (SELECT a.mensagemauxiliar FROM pef_mensagemauxiliar a
                                        WHERE a.administradorapef = padministradorapef AND a.codigomensagem = pcodigomensagem));
END;
$$ LANGUAGE plpgsql;
