-- Sample source database for the agent's task job (loaded by stubs/mariadb.sh).
DROP DATABASE IF EXISTS obtalix_sample;
CREATE DATABASE obtalix_sample;
USE obtalix_sample;

CREATE TABLE rh_cadastro (
  id INT PRIMARY KEY,
  nome VARCHAR(60) NOT NULL,
  cargo VARCHAR(40) NULL,
  dt_admissao DATE NOT NULL,
  dt_desligamento DATE NULL,
  salario DECIMAL(10,2) NULL
);

INSERT INTO rh_cadastro VALUES
  (1, 'Ana Souza',      'Analista',    '2023-03-01', NULL,         5200.00),
  (2, 'Bruno Lima',     NULL,          '2024-01-15', NULL,         NULL),
  (3, 'Carla Mendes',   'Gerente',     '2024-02-10', '2024-11-30', 9800.50),
  (4, 'Diego Rocha',    'Assistente',  '2024-06-03', NULL,         3100.00),
  (5, 'Elisa Prado',    'Analista',    '2022-09-20', '2024-04-12', 5600.00);

CREATE USER IF NOT EXISTS 'obtalix'@'localhost' IDENTIFIED BY 'obtalix';
CREATE USER IF NOT EXISTS 'obtalix'@'%' IDENTIFIED BY 'obtalix';
GRANT SELECT ON obtalix_sample.* TO 'obtalix'@'localhost';
GRANT SELECT ON obtalix_sample.* TO 'obtalix'@'%';
