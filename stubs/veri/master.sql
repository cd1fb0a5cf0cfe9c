-- Part of the SQL Server stand-in: the server-level security catalog of the "master" database, run after uyum.sql
-- in master. sys.server_principals is a real table so that ALTER LOGIN ... ENABLE (tsql.alter_login) changes it;
-- IS_SRVROLEMEMBER and HAS_PERMS_BY_NAME (uyum.sql) read sys.server_role_members and sys.server_permissions.
-- Idempotent.
SET search_path = dbo, tsql, pg_catalog, public;

CREATE TABLE IF NOT EXISTS sys.server_principals (
  name varchar(128) NOT NULL,
  principal_id integer PRIMARY KEY,
  sid bytea,
  type char(1) NOT NULL,
  type_desc varchar(60),
  is_disabled boolean NOT NULL DEFAULT false,
  create_date timestamp(3) NOT NULL DEFAULT timestamp '2020-01-01 00:00:00',
  modify_date timestamp(3) NOT NULL DEFAULT timestamp '2020-01-01 00:00:00',
  default_database_name varchar(128),
  default_language_name varchar(128),
  credential_id integer,
  owning_principal_id integer,
  is_fixed_role boolean NOT NULL DEFAULT false
);
CREATE UNIQUE INDEX IF NOT EXISTS server_principals_ad ON sys.server_principals (lower(name));

CREATE TABLE IF NOT EXISTS sys.server_role_members (
  role_principal_id integer NOT NULL,
  member_principal_id integer NOT NULL,
  PRIMARY KEY (role_principal_id, member_principal_id)
);

CREATE TABLE IF NOT EXISTS sys.server_permissions (
  class smallint NOT NULL DEFAULT 100,
  class_desc varchar(60) NOT NULL DEFAULT 'SERVER',
  major_id integer NOT NULL DEFAULT 0,
  minor_id integer NOT NULL DEFAULT 0,
  grantee_principal_id integer NOT NULL,
  grantor_principal_id integer NOT NULL DEFAULT 1,
  type char(4) NOT NULL,
  permission_name varchar(128) NOT NULL,
  state char(1) NOT NULL DEFAULT 'G',
  state_desc varchar(60) NOT NULL DEFAULT 'GRANT',
  PRIMARY KEY (grantee_principal_id, type)
);

INSERT INTO sys.server_principals (name, principal_id, sid, type, type_desc, is_disabled, default_database_name, default_language_name, owning_principal_id, is_fixed_role)
VALUES ('sa', 1, '\x01'::bytea, 'S', 'SQL_LOGIN', true, 'master', 'us_english', NULL, false),
       ('public', 2, '\x02'::bytea, 'R', 'SERVER_ROLE', false, NULL, NULL, 1, false),
       ('sysadmin', 3, '\x03'::bytea, 'R', 'SERVER_ROLE', false, NULL, NULL, 1, true),
       ('securityadmin', 4, '\x04'::bytea, 'R', 'SERVER_ROLE', false, NULL, NULL, 1, true),
       ('NT AUTHORITY\SYSTEM', 259, '\x010100000000000512000000'::bytea, 'U', 'WINDOWS_LOGIN', false, 'master', 'us_english', NULL, false),
       ('HASTAKABUL\HASTAKABUL', 260, '\x0105000000000005150000000a0b0c0de9030000'::bytea, 'U', 'WINDOWS_LOGIN', true, 'SBHASTAKABUL', 'Türkçe', NULL, false),
       ('HASTAKABUL\Yonetici', 261, '\x0105000000000005150000000a0b0c0df4010000'::bytea, 'U', 'WINDOWS_LOGIN', false, 'master', 'Türkçe', NULL, false)
ON CONFLICT DO NOTHING;

INSERT INTO sys.server_role_members (role_principal_id, member_principal_id)
VALUES (3, 1), (3, 259), (3, 261)
ON CONFLICT DO NOTHING;

INSERT INTO sys.server_permissions (grantee_principal_id, type, permission_name)
VALUES (261, 'ALLG', 'ALTER ANY LOGIN'), (261, 'COSQ', 'CONNECT SQL'), (260, 'COSQ', 'CONNECT SQL'), (259, 'COSQ', 'CONNECT SQL')
ON CONFLICT DO NOTHING;

CREATE OR REPLACE VIEW sys.sql_logins AS
  SELECT p.*, false AS is_policy_checked, false AS is_expiration_checked, NULL::bytea AS password_hash
  FROM sys.server_principals p WHERE p.type = 'S';
