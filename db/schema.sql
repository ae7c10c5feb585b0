-- Tabelas e colunas do banco do restaurante que a API le e grava.
CREATE TABLE grupo (
    grupo_id integer,
    nome_grupo varchar(60),
    exiber_cardapio char(1)
);

CREATE TABLE produto (
    produto_id integer,
    ean_principal varchar(20),
    grupo_id integer,
    nome_produto varchar(100),
    tamanho varchar(10),
    inativo char(1)
);

CREATE TABLE produto_custo (
    produto_id integer,
    empresa_id integer,
    preco_venda numeric(15,2)
);

CREATE TABLE acompanhamento (
    acompanhamento_id integer,
    grupo_id integer,
    nome_acompanhamento varchar(100)
);

CREATE TABLE pessoa (
    pessoa_id integer,
    tipo_vendedor char(1),
    inativo char(1)
);

CREATE TABLE pessoa_venda (
    pessoa_id integer,
    login_palm varchar(30),
    senha_palm varchar(30)
);

CREATE TABLE guia (
    guia_id integer,
    nome varchar(60)
);

CREATE TABLE mesa (
    mesa_id integer,
    empresa_id integer,
    nome_mesa varchar(20),
    status_mesa varchar(20),
    data_ultima_alteracao timestamp
);

CREATE TABLE conta_mesa (
    conta_mesa_id integer,
    empresa_id integer,
    nome_mesa varchar(20),
    guia_id integer,
    quantidade_pessoas integer,
    conta_mesa_status char(1)
);

CREATE TABLE conta_mesa_itens (
    conta_mesa_id integer,
    cardapio_id integer,
    quantidade numeric(15,3),
    preco_venda numeric(15,2),
    pizza_mista char(1)
);

CREATE TABLE comandas (
    empresa_id integer,
    mesa varchar(20),
    codproduto varchar(20),
    quantidade numeric(15,3),
    preco_venda numeric(15,2),
    n_pessoas integer,
    obs varchar(200),
    codgarcon integer,
    codguia integer,
    lugar integer,
    lista_pizza varchar(200)
);
