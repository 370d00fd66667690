-- Esquema inicial do banco local do coletor. Datas em TEXT ISO-8601 (SqliteTexto.ParaColuna);
-- criado_*/atualizado_* são os carimbos de auditoria (Auditoria).

CREATE TABLE clientes (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    cnpj           TEXT    NOT NULL UNIQUE,
    razao_social   TEXT,
    apelido        TEXT,
    ativo          INTEGER NOT NULL DEFAULT 1,
    servidor_id    INTEGER,
    criado_por     TEXT    NOT NULL,
    criado_em      TEXT    NOT NULL,
    atualizado_por TEXT    NOT NULL,
    atualizado_em  TEXT    NOT NULL
);

CREATE TABLE certificados (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    thumbprint         TEXT    NOT NULL UNIQUE,
    cliente_id         INTEGER NOT NULL REFERENCES clientes (id),
    titular_cnpj       TEXT,
    subject            TEXT    NOT NULL,
    emissor            TEXT    NOT NULL,
    not_before         TEXT    NOT NULL,
    not_after          TEXT    NOT NULL,
    store_location     TEXT    NOT NULL DEFAULT 'CurrentUser',
    status             TEXT    NOT NULL,
    ultima_verificacao TEXT,
    criado_por         TEXT    NOT NULL,
    criado_em          TEXT    NOT NULL,
    atualizado_por     TEXT    NOT NULL,
    atualizado_em      TEXT    NOT NULL
);

-- Um registro por cliente (invariante 1:1 com clientes).
CREATE TABLE coleta_estado (
    cliente_id                  INTEGER PRIMARY KEY REFERENCES clientes (id),
    ult_nsu                     INTEGER NOT NULL DEFAULT 0,
    estado                      TEXT    NOT NULL,
    proxima_consulta_em         TEXT,
    ultima_coleta_em            TEXT,
    ultimo_status_processamento TEXT,
    tentativas_erro             INTEGER NOT NULL DEFAULT 0,
    lease_expira_em             TEXT,
    criado_por                  TEXT    NOT NULL,
    criado_em                   TEXT    NOT NULL,
    atualizado_por              TEXT    NOT NULL,
    atualizado_em               TEXT    NOT NULL
);

-- Uma nota por cliente e chave de acesso.
CREATE TABLE notas (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id      INTEGER NOT NULL REFERENCES clientes (id),
    chave_acesso    TEXT    NOT NULL,
    nsu             INTEGER NOT NULL,
    tipo_documento  TEXT    NOT NULL,
    situacao        TEXT    NOT NULL,
    data_emissao    TEXT,
    competencia     TEXT    NOT NULL,
    caminho_arquivo TEXT    NOT NULL,
    hash_sha256     TEXT    NOT NULL,
    tamanho_bytes   INTEGER NOT NULL,
    baixada_em      TEXT    NOT NULL,
    cnpj_emitente   TEXT,
    cnpj_tomador    TEXT,
    criado_por      TEXT    NOT NULL,
    criado_em       TEXT    NOT NULL,
    atualizado_por  TEXT    NOT NULL,
    atualizado_em   TEXT    NOT NULL,
    UNIQUE (cliente_id, chave_acesso)
);
CREATE INDEX ix_notas_cliente_competencia ON notas (cliente_id, competencia);

-- Um evento por cliente, nota referenciada, tipo e sequência. A nota pode chegar depois do evento.
CREATE TABLE eventos (
    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id              INTEGER NOT NULL REFERENCES clientes (id),
    chave_nfse_referenciada TEXT    NOT NULL,
    tipo_evento             TEXT    NOT NULL,
    num_seq                 INTEGER NOT NULL,
    nsu                     INTEGER NOT NULL,
    caminho_arquivo         TEXT    NOT NULL,
    hash_sha256             TEXT    NOT NULL,
    baixada_em              TEXT    NOT NULL,
    criado_por              TEXT    NOT NULL,
    criado_em               TEXT    NOT NULL,
    atualizado_por          TEXT    NOT NULL,
    atualizado_em           TEXT    NOT NULL,
    UNIQUE (cliente_id, chave_nfse_referenciada, tipo_evento, num_seq)
);

-- Log recente da tela; o id é monotônico.
CREATE TABLE eventos_ui (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    tipo           TEXT    NOT NULL,
    cliente_cnpj   TEXT,
    mensagem       TEXT    NOT NULL,
    severidade     TEXT    NOT NULL,
    ocorrido_em    TEXT    NOT NULL,
    criado_por     TEXT    NOT NULL,
    criado_em      TEXT    NOT NULL,
    atualizado_por TEXT    NOT NULL,
    atualizado_em  TEXT    NOT NULL
);

CREATE TABLE configuracao (
    chave          TEXT PRIMARY KEY,
    valor          TEXT NOT NULL,
    criado_por     TEXT NOT NULL,
    criado_em      TEXT NOT NULL,
    atualizado_por TEXT NOT NULL,
    atualizado_em  TEXT NOT NULL
);

-- Linha única (id = 1); os tokens vêm protegidos pelo IProtetorDeSegredo.
CREATE TABLE licenca (
    id                       INTEGER PRIMARY KEY CHECK (id = 1),
    device_id                TEXT    NOT NULL,
    email                    TEXT,
    conta_id                 INTEGER,
    cnpj_escritorio          TEXT,
    papel                    TEXT,
    access_token             TEXT,
    access_expira_em         TEXT,
    refresh_token            TEXT,
    ultimo_heartbeat_ok      TEXT,
    device_revogado          INTEGER NOT NULL DEFAULT 0,
    assinatura               TEXT,
    plano_nome               TEXT,
    plano_limite_de_clientes INTEGER,
    plano_clientes_em_uso    INTEGER,
    criado_por               TEXT    NOT NULL,
    criado_em                TEXT    NOT NULL,
    atualizado_por           TEXT    NOT NULL,
    atualizado_em            TEXT    NOT NULL
);

-- Um bloco por dia UTC (yyyy-MM-dd); os contadores por chave e os buckets saem com o dia.
CREATE TABLE telemetria_diaria (
    data            TEXT PRIMARY KEY,
    notas_coletadas INTEGER NOT NULL DEFAULT 0,
    certs_expirando INTEGER NOT NULL DEFAULT 0,
    versao          INTEGER NOT NULL DEFAULT 1,
    versao_enviada  INTEGER NOT NULL DEFAULT 0,
    quarentena      INTEGER NOT NULL DEFAULT 0,
    criado_por      TEXT    NOT NULL,
    criado_em       TEXT    NOT NULL,
    atualizado_por  TEXT    NOT NULL,
    atualizado_em   TEXT    NOT NULL
);

CREATE TABLE telemetria_erros (
    data     TEXT    NOT NULL REFERENCES telemetria_diaria (data) ON DELETE CASCADE,
    chave    TEXT    NOT NULL,
    contagem INTEGER NOT NULL,
    PRIMARY KEY (data, chave)
);

CREATE TABLE telemetria_latencia (
    data      TEXT    NOT NULL REFERENCES telemetria_diaria (data) ON DELETE CASCADE,
    bucket_ms INTEGER NOT NULL,
    contagem  INTEGER NOT NULL,
    PRIMARY KEY (data, bucket_ms)
);
