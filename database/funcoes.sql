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
